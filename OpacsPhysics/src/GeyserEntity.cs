/*
 * Geyser trigger area: a fixed 64 by 64 box centred on Position and re-centred whenever Position
 * is set. The player tests its own box against it to boost a floor jump.
 */
using Microsoft.Xna.Framework;

namespace OpacsPhysics
{
	public class GeyserEntity
	{
		private BoundingRectangle boundingRectangle;
		private Vector2 position;

		public static readonly Vector2 GeyserSize = new Vector2(64, 64);
		public BoundingRectangle BoundingRectangle { get { return boundingRectangle; } }
		public Vector2 Position
		{
			get
			{
				return position;
			}
			internal set
			{
				position = value;
				boundingRectangle.Adjust(position, GeyserSize);
			}
		}

		public GeyserEntity()
		{
			position = new Vector2(0f, 0f);
			boundingRectangle = BoundingRectangle.Calculate(position, GeyserSize);
		}
	}
}
