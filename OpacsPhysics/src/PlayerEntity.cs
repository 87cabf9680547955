/*
 * Side-view player controller stepped by World.Update. Update applies gravity or glide, eases
 * horizontal speed toward the input target, then moves along Y and along X separately, pushing out
 * of overlapping tiles after each axis. A slightly wider box then finds walls beside the body and
 * records which side can be gripped. The floor, wall and grip flags set in one Update feed State,
 * Jump and the next Update. A timed charge raises the shared top speed, and events report jumps,
 * crests and charge changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PeltaTro.Utilities;

namespace OpacsPhysics
{
	public class PlayerEntity
	{
		private static readonly float Acceleration = 1f;
		/// <summary>
		/// Static, so a charge changes the top speed of every PlayerEntity instance at once.
		/// </summary>
		private static float MaxSpeed = 6f;
		private float targetSpeed = 0f;
		private bool isOnFloor = false;
		private bool isAgainstWall = false;
		private bool gripRight = false;
		private bool gripLeft = false;
		private bool moveLeft;
		private bool moveRight;
		private bool moveUp;
		private bool gravitySpecial;
		private bool canDoubleJump = false;
		private bool canDoubleJumpHigher = false;
		/// <summary>
		/// Armed by a floor jump when double jump is unlocked, and spent by a double jump or a wall
		/// jump, so at most one double jump follows each floor jump.
		/// </summary>
		private bool doubleJumpReady = false;
		private bool canWallStick = false;
		private bool canClimb = false;
		private bool isFasterOnTopine = false;
		private bool isFastestOnTopine = false;
		private bool canGlide = false;
		private bool canGlideLonger = false;
		private float glideTerminalVelocity = 4.5f;
		private float glideTerminalVelocityPlus = 3f;
		private float glideGravityEffect = 0.6f;
		private Countdown topineCharge = new Countdown(TimeSpan.FromSeconds(2.0));
		private BoundingRectangle boundingRectangle;
		/// <summary>
		/// Wider than the body box (64 against 60 px), so it reaches 2 px past each side and a wall
		/// flush against the body still counts as touching.
		/// </summary>
		private BoundingRectangle climbingRectangle;
		private Vector2 position;
		private Vector2 playerSize;
		private Vector2 wallProx;
		private Vector2 velocity;
		private List<TileEntity> worldTiles;
		private List<TileEntity> breakableWorldTiles;
		private List<GeyserEntity> geysers;
		private List<Vector2> roots;

		//
		// Properties
		//

		public BoundingRectangle BoundingRectangle { get { return boundingRectangle; } }
		public Vector2 Velocity { get { return velocity; } }
		public Vector2 Position
		{
			get
			{
				return position;
			}
			internal set
			{
				position = value;
				boundingRectangle.Adjust(position, playerSize);
				climbingRectangle.Adjust(position, wallProx);
			}
		}

		public Vector2 Size
		{
			get
			{
				return playerSize;
			}
			internal set
			{
				playerSize = value;
				boundingRectangle.Adjust(position, playerSize);
				climbingRectangle.Adjust(position, wallProx);
			}
		}

		/// <summary>
		/// Checked in order: floor, then special gravity, then airborne. A player on the floor
		/// therefore reports Idling or Running even while special gravity is requested. Negative Y
		/// velocity means moving up.
		/// </summary>
		public MotionState State
		{
			get
			{
				if (isOnFloor)
				{
					if (velocity.X == 0)
						return MotionState.Idling;
					else
						return MotionState.Running;
				}
				else if (gravitySpecial)
				{
					if (canWallStick && isAgainstWall)
					{
						if (velocity.Y < 0)
							return MotionState.Climbing;
						else
							return MotionState.Gripping;
					}
					else return MotionState.Gliding;
				}
				else
				{
					if (velocity.Y < 0)
						return MotionState.Rising;
					else
						return MotionState.Falling;
				}
			}
		}

		public bool MoveLeft { get { return moveLeft; } set { moveLeft = value; } }
		public bool MoveRight { get { return moveRight; } set { moveRight = value; } }
		public bool MoveUp { get { return moveUp; } set { moveUp = value; } }

		public bool GravitySpecial
		{
			get { return gravitySpecial; }
			// A request is kept only when wall stick or glide is unlocked; otherwise the flag is
			// forced to false whatever the caller passes.
			set { gravitySpecial = false; if ((canWallStick || canGlide)) gravitySpecial = value; }
		}

		public bool CanWallStick { get { return canWallStick; } set { canWallStick = value; } }
		public bool CanClimb { get { return canClimb; } set { canClimb = value; } }

		public bool CanDoubleJump { get { return canDoubleJump; } set { canDoubleJump = value; } }
		public bool CanDoubleJumpHigher { get { return canDoubleJumpHigher; } set { canDoubleJumpHigher = value; } }

		public bool CanGlide { get { return canGlide; } set { canGlide = value; } }
		
		public bool CanGlideLonger { get { return canGlideLonger; } set { canGlideLonger = value; } }

		public float GlideTerminalVelocity
		{
			get { return glideTerminalVelocity; }
			set { glideTerminalVelocity = value; }
		}
		
		private float GlideTerminalVelocityPlus
		{
			get { return glideTerminalVelocityPlus; }
			set { glideTerminalVelocityPlus = value; }
		}

		public float GlideGravityEffect
		{
			get { return glideGravityEffect; }
			set { glideGravityEffect = value; }
		}

		public bool FasterOnTopine
		{
			get { return isFasterOnTopine; }
			set { isFasterOnTopine = value; }
		}

		public bool IsFastestOnTopine
		{
			get { return isFastestOnTopine; }
			set { isFastestOnTopine = value; }
		}

		/// <summary>
		/// Returns the position of the first geyser whose box overlaps the body box, or null when
		/// none overlaps or no geyser list has been set.
		/// </summary>
		public Vector2? IsOnGeyser
		{
			get
			{
				if (geysers != null)
				{
					foreach (var g in geysers)
					{
						if (g.BoundingRectangle.Intersects(boundingRectangle))
						{
							return g.Position;
						}
					}
				}

				return null;
			}
		}

		public bool IsTopineCharged { get { return topineCharge.IsRunning; } }

		internal float X { get { return position.X; } set { position.X = value; } }
		internal float Y { get { return position.Y; } set { position.Y = value; } }

		internal List<TileEntity> WorldTiles { get { return worldTiles; } set { worldTiles = value; } }
		internal List<TileEntity> BreakableWorldTiles { get { return breakableWorldTiles; } set { breakableWorldTiles = value; } }
		internal List<GeyserEntity> Geysers { get { return geysers; } set { geysers = value; } }
		internal List<Vector2> Roots { get { return roots; } set { roots = value; } }

		//
		// Events
		//

		public event EventHandler JumpCrestReached;
		public event EventHandler TopineChargeEnter;
		public event EventHandler TopineChargeExit;
		public event EventHandler Jumped;

		//
		// Methods
		//

		internal PlayerEntity()
		{
			position = new Vector2(100f, 100f);
			playerSize = new Vector2(60f, 105f);
			wallProx = new Vector2(64f, 105f);
			boundingRectangle = BoundingRectangle.Calculate(position, playerSize);
			climbingRectangle = BoundingRectangle.Calculate(position, wallProx);
			topineCharge.TimeOut += TopineCharge_TimeOut;
		}

		/// <summary>
		/// WorldTiles and BreakableWorldTiles must be set before this runs, because both lists are
		/// copied into the per-update check list.
		/// </summary>
		internal void Update(GameTime gameTime)
		{
			// update timer
			topineCharge.Update(gameTime.ElapsedGameTime);

			// keep track of motion state
			var oldState = State;

			// calculate gravity and max fall speed
			if (!gravitySpecial)
			{
				// gravity
				if (velocity.Y <= World.TerminalVelocity)
					velocity.Y += World.Gravity;
				
				// terminal velocity (clamp)
				if (velocity.Y > World.TerminalVelocity)
					velocity.Y = World.TerminalVelocity;
			}
			else
			{
				// glide
				if (canGlide)
				{
					// Speed moves 0.6 per update toward the target instead of landing on it. With
					// a target of 4.5, speed climbs from 0 to 4.2, then swings between about 4.8
					// and 4.2.
					var terminalVelocity = canGlideLonger ? glideTerminalVelocityPlus : glideTerminalVelocity;
					if (velocity.Y < terminalVelocity)	// gravity
						velocity.Y += glideGravityEffect;
					else if (velocity.Y > terminalVelocity) // umbrella
						velocity.Y -= glideGravityEffect;
				}
				else // normal gravity, which a grip below still cancels
					velocity.Y = Math.Min(velocity.Y + World.Gravity, World.TerminalVelocity);

				// climbing
				if (canWallStick && (gripLeft || gripRight))
				{
					// The grip flags still hold the previous update's wall check here, because
					// they are cleared further down and set again by CheckWallStick.
					velocity.Y = 0f; // grip

					if (canClimb)
					{
						if (moveUp) velocity.Y = -3f; // climb											
					}
				}
			}

			// calculate horizontal movement
			targetSpeed = 0;
			if (moveLeft) targetSpeed -= MaxSpeed;
			if (moveRight) targetSpeed += MaxSpeed;

			// Speed steps 1 per update toward the target, so from rest it takes 6 updates to reach
			// 6. Each branch clamps only on the side it moves toward, so a wall jump's 18 decays
			// by 1 per update instead of being cut to MaxSpeed.
			if (velocity.X != targetSpeed)
			{
				if (velocity.X < targetSpeed)
				{
					velocity.X += Acceleration; // acceleration
					if (velocity.X > MaxSpeed) velocity.X = MaxSpeed; // clamp
				}
				else
				{
					velocity.X -= Acceleration; // acceleration
					if (velocity.X < -MaxSpeed) velocity.X = -MaxSpeed; // clamp
				}
			}

			// reset states
			gripLeft = false;
			gripRight = false;

			// combine tiles into single list
			List<TileEntity> checkTiles = new List<TileEntity>();
			// Rebuilt each update, so tiles that World removes from the shared breakable list stop
			// colliding from the next update.
			checkTiles.AddRange(worldTiles);
			checkTiles.AddRange(breakableWorldTiles);

			// move down
			position.Y += velocity.Y;
			// Y is moved and resolved first, then X. Resolving one axis at a time is what tells a
			// floor or ceiling apart from a wall.
			boundingRectangle.Adjust(position, playerSize);
			climbingRectangle.Adjust(position, wallProx);

			List<TileEntity> collidedTiles = new List<TileEntity>();
			foreach (var t in checkTiles)
			{
				if (t.BoundingRectangle.Intersects(boundingRectangle))
					collidedTiles.Add(t);
			}
			// isOnFloor is cleared before the Y test and set only by a landing. Overlap is strict,
			// so a player resting exactly on a tile does not overlap it. The next update's 0.7
			// gravity pushes the box 0.7 px in, and the landing snap then puts it back and keeps
			// isOnFloor true.
			isOnFloor = false;
			if (collidedTiles.Count > 0)
				HandleCollision(collidedTiles, CollisionAxis.Y);

			// move right/left
			position.X += velocity.X;
			boundingRectangle.Adjust(position, playerSize);
			climbingRectangle.Adjust(position, wallProx);

			collidedTiles.Clear();
			foreach (var t in checkTiles)
			{
				if (t.BoundingRectangle.Intersects(boundingRectangle))
					collidedTiles.Add(t);
			}
			if (collidedTiles.Count > 0)
				HandleCollision(collidedTiles, CollisionAxis.X);

			// check against terrain for climbing (wall stick)
			isAgainstWall = false;
			collidedTiles.Clear();
			foreach (var t in checkTiles)
			{
				if (t.BoundingRectangle.Intersects(climbingRectangle))
					collidedTiles.Add(t);
			}
			if (collidedTiles.Count > 0)
				CheckWallStick(collidedTiles);

			// A player on the floor keeps no grip side, so the next update does not zero its fall
			// speed from a grip.
			if (isOnFloor)
			{
				gripRight = false;
				gripLeft = false;
			}

			// Fires on the update where the state leaves Rising, whether to Falling, a landing, a
			// glide or a grip.
			if (oldState == MotionState.Rising && State != MotionState.Rising)
			{
				// crest of jump
				if (JumpCrestReached != null) JumpCrestReached(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Does nothing unless special gravity is on, so isAgainstWall and the grip sides are set
		/// only then. Right means the tile's right edge lies inside the climbing box, so the wall
		/// is on the player's left. Right is tested first, so a tile with both flags counts as a
		/// left wall.
		/// </summary>
		private void CheckWallStick(List<TileEntity> tiles)
		{
			if (gravitySpecial)
			{
				foreach (var t in tiles)
				{
					if (climbingRectangle.Intersects(t.BoundingRectangle))
					{
						var i = climbingRectangle.IntersectsWith(t.BoundingRectangle);
						if ((i & IntersectionFlags.Right) != 0)
						{
							isAgainstWall = true;
							gripLeft = true;
						}
						else if ((i & IntersectionFlags.Left) != 0)
						{
							isAgainstWall = true;
							gripRight = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Flags come from the tile's box tested against the player's: Bottom means the player's
		/// bottom edge is inside the tile, Top means its head is. Each snap puts the player's edge
		/// exactly on the tile's edge. For a tile at Y 200, the player goes to 200 - 32 - 52.5 =
		/// 115.5, with its bottom at 168, the tile's top.
		/// </summary>
		private void HandleCollision(List<TileEntity> collidedTiles, CollisionAxis axis)
		{
			foreach (var t in collidedTiles)
			{
				var i = t.BoundingRectangle.IntersectsWith(boundingRectangle);
				if (i == IntersectionFlags.None) continue;

				if (axis == CollisionAxis.Y)
				{
					// vertical
					if ((i & IntersectionFlags.Bottom) == IntersectionFlags.Bottom)
					{
						// landed on floor
						position.Y = t.Position.Y - TileEntity.TileSize.Y / 2 - playerSize.Y / 2;
						if (velocity.Y > 0) velocity.Y = 0;
						isOnFloor = true;

						// redo bounding rect before continuing
						boundingRectangle.Adjust(position, playerSize);
						climbingRectangle.Adjust(position, wallProx);

						if (!boundingRectangle.Intersects(t.BoundingRectangle)) continue;
					}

					if ((i & IntersectionFlags.Top) == IntersectionFlags.Top)
					{
						// hit ceiling
						position.Y = t.Position.Y + TileEntity.TileSize.Y / 2 + playerSize.Y / 2;
						if (velocity.Y < 0) velocity.Y = 0;

						boundingRectangle.Adjust(position, playerSize);
						climbingRectangle.Adjust(position, wallProx);

						if (!boundingRectangle.Intersects(t.BoundingRectangle)) continue;
					}
				}
				else
				{
					// horizontal
					if ((i & IntersectionFlags.Right) == IntersectionFlags.Right)
					{
						// The player's right edge is inside the tile, so it is placed flush with
						// the tile's left side and rightward speed is stopped.
						position.X = t.Position.X - TileEntity.TileSize.X / 2 - playerSize.X / 2;
						if (velocity.X > 0) velocity.X = 0;

						boundingRectangle.Adjust(position, playerSize);
						climbingRectangle.Adjust(position, wallProx);

						if (!boundingRectangle.Intersects(t.BoundingRectangle)) continue;
					}

					if ((i & IntersectionFlags.Left) == IntersectionFlags.Left)
					{
						// The player's left edge is inside the tile, so it is placed flush with
						// the tile's right side.
						position.X = t.Position.X + TileEntity.TileSize.X / 2 + playerSize.X / 2;
						if (velocity.X < 0) velocity.X = 0;

						boundingRectangle.Adjust(position, playerSize);
						climbingRectangle.Adjust(position, wallProx);

						if (!boundingRectangle.Intersects(t.BoundingRectangle)) continue;
					}
				}
			}
		}

		/// <summary>
		/// On the floor, a geyser gives -30 without firing Jumped or arming the double jump.
		/// Otherwise the jump is -20 (-18 with special gravity), Jumped fires and the double jump
		/// is armed. In the air, a wall jump is tried first, then a double jump.
		/// </summary>
		public void Jump()
		{
			if (isOnFloor)
			{
				if (IsOnGeyser != null)
					velocity.Y = -30f;
				else
				{
					var jumpVelocity = -20f;

					// fire jumped event
					if (Jumped != null) Jumped(this, EventArgs.Empty);

					// topine floaty
					if (gravitySpecial) jumpVelocity = -18f;

					velocity.Y = jumpVelocity;
					if (canDoubleJump) doubleJumpReady = true;
				}
			}
			else
			{
				if (canWallStick)
				{
					// wall jump
					if (isAgainstWall)
					{
						if (gripLeft)
						{
							// Gripping a left wall pushes the player 18 px right and sets
							// rightward speed to 18, which Update then eases back by 1 per update.
							position.X += 18;
							velocity.X = 18f;
							gripLeft = false;
						}
						else if (gripRight)
						{
							position.X -= 18;
							velocity.X = -18f;
							gripRight = false;
						}

						velocity.Y = -10.1f;
						// Spending the double jump here also stops the check below from firing in
						// the same call.
						doubleJumpReady = false;
					}
				}

				if (canDoubleJump)
				{
					// double jump (only near the crest to prevent from skipping jump height)
					if (!gravitySpecial && doubleJumpReady && Math.Abs(velocity.Y) <= 8)
					{
						// At gravity 0.7, a -20 floor jump first enters the |velocity.Y| ≤ 8
						// window after 18 updates (-20 + 12.6 = -7.4).
						var jumpVelocity = canDoubleJumpHigher ? 20 : 15;
						velocity.Y = -jumpVelocity;
						doubleJumpReady = false;
					}
				}
			}
		}

		/// <summary>
		/// Only acts when FasterOnTopine is set. It raises MaxSpeed to 11, or to 16 with
		/// IsFastestOnTopine, and starts the countdown whose timeout handler restores 6.
		/// </summary>
		public void ChargeTopine()
		{
			if (isFasterOnTopine)
			{
				MaxSpeed = isFastestOnTopine ? 16 : 11;
				topineCharge.Go();

				// fire TopineCharge event
				if (TopineChargeEnter != null)
					TopineChargeEnter(this, EventArgs.Empty);
			}
		}

		private void TopineCharge_TimeOut(object sender, EventArgs e)
		{
			// time out for topine charge
			MaxSpeed = 6;

			if (TopineChargeExit != null)
				TopineChargeExit(this, EventArgs.Empty);
		}

		private enum CollisionAxis
		{
			X = 0,
			Y
		}

		public enum MotionState
		{
			Idling = 0,
			Running,
			Rising,
			Falling,
			Gliding,
			Climbing,
			Gripping
		}
	}
}
