/*
 * Immutable event data carrying a single Vector2 position, set once in the constructor and exposed
 * only through a getter.
 */
using System;
using Microsoft.Xna.Framework;

namespace PeltaTro.Elements
{
    public class RootCollectedEventArgs : EventArgs
    {
        Vector2 position;

        public Vector2 Position
        {
            get { return position; }
        }

        public RootCollectedEventArgs(Vector2 position)
        {
            this.position = position;
        }
    }
}
