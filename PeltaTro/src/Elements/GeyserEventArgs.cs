/*
 * Immutable event data holding one Vector2 position, fixed by the constructor and readable through
 * a getter only.
 */
using System;
using Microsoft.Xna.Framework;

namespace PeltaTro.Elements
{
    public class GeyserEventArgs : EventArgs
    {
        Vector2 position;

        public Vector2 Position
        {
            get { return position; }
        }

        public GeyserEventArgs(Vector2 position)
        {
            this.position = position;
        }
    }
}
