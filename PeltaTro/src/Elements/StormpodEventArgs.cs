/*
 * Immutable event data carrying a Vector2 position and an integer level, both fixed at
 * construction and exposed through read-only properties.
 */
using System;
using Microsoft.Xna.Framework;

namespace PeltaTro.Elements
{
    public class StormpodEventArgs : EventArgs
    {
        Vector2 position;
        int level;

        public Vector2 Position
        {
            get { return position; }
        }

        public int Level
        {
            get { return level; }
        }

        public StormpodEventArgs(Vector2 position, int level)
        {
            this.position = position;
            this.level = level;
        }
    }
}
