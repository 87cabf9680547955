/*
 * Pairs a DoorType with a bounding Rectangle and answers whether another rectangle overlaps that
 * area, using XNA's Rectangle.Intersects on the stored bounds.
 */
using System;
using Microsoft.Xna.Framework;

namespace PeltaTro.Elements
{
    public class Door
    {
        DoorType type;
        Rectangle bounds;

        public DoorType Type
        {
            get { return type; }
            set { type = value; }
        }

        public Rectangle Bounds
        {
            get { return bounds; }
            set { bounds = value; }
        }

        public bool Intersects(Rectangle rectangle)
        {
            return bounds.Intersects(rectangle);
        }
    }
}
