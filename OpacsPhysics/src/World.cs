/*
 * Owns the player, the solid tiles, the breakable tiles and the geysers, and passes each Update to
 * the player. Each Place method clears and refills its own list in place and hands that same list
 * to the player, so later removals by DetonateStormpod show up in the player's next collision
 * pass. Gravity and TerminalVelocity are static and are read by the player every update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace OpacsPhysics
{
	public class World
	{
		private PlayerEntity player;
		private List<TileEntity> caveTiles;
		private List<TileEntity> breakTiles;
		private List<GeyserEntity> geysers;

		public PlayerEntity Player { get { return player; } }
		public List<TileEntity> Tiles { get { return caveTiles; } }
		public List<GeyserEntity> Geysers { get { return geysers; } }

		public static float Gravity = 0.7f;
		public static float TerminalVelocity = 23f;

		/// <summary>
		/// No tile lists reach the player here, so PlaceSolidTiles and PlaceBreakableTiles must run
		/// before the first Update.
		/// </summary>
		public World()
		{
			player = new PlayerEntity();
			player.Position = new Vector2(500f, 100f);
			caveTiles = new List<TileEntity>();
			breakTiles = new List<TileEntity>();
			geysers = new List<GeyserEntity>();
		}

		public void Update(GameTime gameTime)
		{
			player.Update(gameTime);
		}

		public void PlaceSolidTiles(Vector2[] tilePositions)
		{
			caveTiles.Clear();
			for (int i = 0; i < tilePositions.Length; i++)
			{
				TileEntity newTile = new TileEntity();
				newTile.Position = tilePositions[i];
				caveTiles.Add(newTile);
			}

			player.WorldTiles = caveTiles;
		}

		public void PlaceBreakableTiles(Vector2[] breakTilePositions)
		{
			breakTiles.Clear();
			for (int i = 0; i < breakTilePositions.Length; i++)
			{
				TileEntity newTile = new TileEntity();
				newTile.Position = breakTilePositions[i];
				breakTiles.Add(newTile);
			}

			player.BreakableWorldTiles = breakTiles;
		}
		
		public void PlaceGeysers(Vector2[] geyserPositions)
		{
			geysers.Clear();
			for (int i = 0; i < geyserPositions.Length; i++)
			{
				GeyserEntity newGeyser = new GeyserEntity();
				newGeyser.Position = geyserPositions[i];
				geysers.Add(newGeyser);
			}

			player.Geysers = geysers;
		}

		public void SpawnPlayer(Vector2 position)
		{
			player.Position = new Vector2(position.X + 32, position.Y);
		}

		private const int
			offsetX = 62,
			offsetY = 136;

		/// <summary>
		/// Level 1 builds a 60 by 104 box centred on position and moves it 62 right, 62 left, 136
		/// up and 136 down. A tile is hit when its truncated centre lies inside, with right and
		/// bottom edges excluded. Hits are collected first, because removing from breakTiles while
		/// enumerating it would throw. A tile matched twice is removed once, and the second Remove
		/// finds nothing.
		/// </summary>
		public void DetonateStormpod(Vector2 position, int level)
		{
			if (level == 1)
			{
				var toRemove = new List<TileEntity>();

				var hitbox = new Rectangle((int)position.X - 30, (int)position.Y - 52, 60, 104);

				hitbox.X += offsetX;
				foreach (var tile in breakTiles)
				{
					if (hitbox.Contains((int)tile.Position.X, (int)tile.Position.Y))
						toRemove.Add(tile);
				}

				hitbox.X -= (offsetX * 2);
				foreach (var tile in breakTiles)
				{
					if (hitbox.Contains((int)tile.Position.X, (int)tile.Position.Y))
						toRemove.Add(tile);
				}

				hitbox.X += offsetX;
				hitbox.Y -= offsetY;
				foreach (var tile in breakTiles)
				{
					if (hitbox.Contains((int)tile.Position.X, (int)tile.Position.Y))
						toRemove.Add(tile);
				}

				// Moves it from 136 above to 136 below, with no use of the centre.
				hitbox.Y += (offsetY * 2);
				foreach (var tile in breakTiles)
				{
					if (hitbox.Contains((int)tile.Position.X, (int)tile.Position.Y))
						toRemove.Add(tile);
				}

				foreach (var tile in toRemove)
				{
					breakTiles.Remove(tile);
				}
			}
			else
			{
				// currently not used for anything other than clearing all blocks
				var toRemove = new List<TileEntity>();
				foreach (var tile in breakTiles)
					toRemove.Add(tile);

				foreach (var tile in toRemove)
					breakTiles.Remove(tile);
			}
		}
	}
}
