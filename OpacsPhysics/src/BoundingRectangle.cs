/*
 * Axis-aligned box stored as its min and max corners, built from a centre and a full size so that
 * each half-extent is size/2. Intersects is a strict overlap test. IntersectsWith adds flags for
 * which edges of the other box fall inside this box's span, and the player's collision and
 * wall-grip code use these flags to choose a push direction.
 */
using System;
using Microsoft.Xna.Framework;

namespace OpacsPhysics
{
	[Flags]
	public enum IntersectionFlags
	{
		None = 0x0,
		Left = 0x1,
		Right = 0x2,
		Top = 0x4,
		Bottom = 0x8
	}

	public class BoundingRectangle
	{
		private Vector2 min;
		private Vector2 max;

		public Vector2 Min { get { return min; } set { min = value; } }
		public Vector2 Max { get { return max; } set { max = value; } }

		/// <summary>
		/// Casts truncate toward zero: min (70, 47.5) and max (130, 152.5) give X 70, Y 47, width
		/// 60, height 105.
		/// </summary>
		public Rectangle ToRectangle()
		{
			return new Rectangle((int)min.X, (int)min.Y, (int)(max.X - min.X), (int)(max.Y - min.Y));
		}

		/// <summary>
		/// Corners go round the box: min-min, max-min, max-max, min-max.
		/// </summary>
		public Vector2[] ToArray()
		{
			var ret = new Vector2[4];
			ret[0] = new Vector2(min.X, min.Y);
			ret[1] = new Vector2(max.X, min.Y);
			ret[2] = new Vector2(max.X, max.Y);
			ret[3] = new Vector2(min.X, max.Y);
			return ret;
		}

		/// <summary>
		/// Comparisons are strict, so boxes that only share an edge do not overlap.
		/// </summary>
		public bool Intersects(BoundingRectangle other)
		{
			if (this.min.X >= other.max.X) return false;
			if (this.max.X <= other.min.X) return false;
			if (this.min.Y >= other.max.Y) return false;
			if (this.max.Y <= other.min.Y) return false;

			return true;
		}

		private bool IsBetween(float value, float min, float max)
		{
			return (value >= min) && (value <= max);
		}

		/// <summary>
		/// The flags name edges of other, not of this box. Top is set when other's min.Y lies
		/// within this box's Y span, edges included, and Bottom when other's max.Y does. Left and
		/// Right work the same way on X.
		/// </summary>
		public IntersectionFlags IntersectsWith(BoundingRectangle other)
		{
			if (!this.Intersects(other)) return IntersectionFlags.None;

			var support = IntersectionFlags.None;
			if (IsBetween(other.min.Y, this.min.Y, this.max.Y))
				support |= IntersectionFlags.Top;
			if (IsBetween(other.max.Y, this.min.Y, this.max.Y))
				support |= IntersectionFlags.Bottom;
			if (IsBetween(other.min.X, this.min.X, this.max.X))
				support |= IntersectionFlags.Left;
			if (IsBetween(other.max.X, this.min.X, this.max.X))
				support |= IntersectionFlags.Right;

			return support;
		}

		public void Adjust(Vector2 position, Vector2 size)
		{
			min.X = position.X - size.X / 2;
			min.Y = position.Y - size.Y / 2;
			max.X = position.X + size.X / 2;
			max.Y = position.Y + size.Y / 2;
		}

		public static BoundingRectangle Calculate(Vector2 position, Vector2 size)
		{
			BoundingRectangle rect = new BoundingRectangle();
			rect.min = new Vector2(position.X - size.X / 2, position.Y - size.Y / 2);
			rect.max = new Vector2(position.X + size.X / 2, position.Y + size.Y / 2);
			return rect;
		}
	}
}
