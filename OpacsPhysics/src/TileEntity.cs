/*
 * Solid 64 by 64 tile whose box is centred on Position and re-centred whenever Position is set.
 * The player tests overlap against the box and snaps its own edges using Position.
 */
using Microsoft.Xna.Framework;

namespace OpacsPhysics
{
	public class TileEntity
	{
		private BoundingRectangle boundingRectangle;
		private Vector2 position;

		public static readonly Vector2 TileSize = new Vector2(64, 64);
		public BoundingRectangle BoundingRectangle { get { return boundingRectangle; } }
		public Vector2 Position
		{
			get
			{
				return position;
			}
			internal set
			{
				position.X = value.X;
				position.Y = value.Y;
				boundingRectangle.Adjust(position, TileSize);
			}
		}

		public TileEntity()
		{
			position = new Vector2(0f, 0f);
			boundingRectangle = BoundingRectangle.Calculate(position, TileSize);
		}
	}
}
