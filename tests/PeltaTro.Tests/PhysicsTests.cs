/*
 * Checks the physics World and its PlayerEntity without a window or input. Each test builds a
 * World, places tiles, spawns the player and steps World.Update with one fixed 1/60 s GameTime. It
 * then compares velocities, positions, motion states and event counts against exact numbers. Tile
 * positions are laid out on a 64-unit grid. The assembly attribute below turns off parallel runs
 * for every test in this assembly, including the game-driving ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using OpacsPhysics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaTro.Tests
{
    public class PhysicsTests
    {
        /// <summary>
        /// Every Update gets this same GameTime, so each step lasts exactly one 1/60 s frame.
        /// </summary>
        static readonly GameTime Frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

        /// <summary>
        /// A floor along row 10 from column 0 to 20, the player standing on it at column 5.
        /// </summary>
        static World FloorWorld(params Vector2[] extraTiles)
        {
            var world = new World();
            // Tiles 0 to 20 span X 0 to 1280 along Y 640.
            var tiles = Enumerable.Range(0, 21).Select(x => new Vector2(x * 64, 640)).Concat(extraTiles);
            world.PlaceSolidTiles(tiles.ToArray());
            world.PlaceBreakableTiles(new Vector2[0]);
            world.PlaceGeysers(new Vector2[0]);
            world.SpawnPlayer(new Vector2(288, 560));
            // 30 frames let the spawned player fall onto the floor and settle before the test
            // begins.
            Run(world, 30);
            return world;
        }

        static void Run(World world, int frames)
        {
            for (int i = 0; i < frames; i++)
                world.Update(Frame);
        }

        [Fact]
        public void WalkAcceleratesToSixThenStops()
        {
            var world = FloorWorld();
            var p = world.Player;
            Assert.Equal(PlayerEntity.MotionState.Idling, p.State);
            p.MoveRight = true;
            Run(world, 3);
            Assert.Equal(3f, p.Velocity.X);
            Run(world, 10);
            // Three frames give speed 3 and thirteen give 6, so speed grows by about 1 per frame
            // until it stops at 6.
            Assert.Equal(6f, p.Velocity.X);
            Assert.Equal(PlayerEntity.MotionState.Running, p.State);
            p.MoveRight = false;
            Run(world, 6);
            // After release, speed falls from 6 to 0 within 6 frames.
            Assert.Equal(0f, p.Velocity.X);
            Assert.Equal(PlayerEntity.MotionState.Idling, p.State);
        }

        [Fact]
        public void WallStopsWalking()
        {
            // Walls two tiles high stand at X 512 on the right and X 64 on the left.
            var world = FloorWorld(new Vector2(512, 576), new Vector2(512, 512), new Vector2(64, 576), new Vector2(64, 512));
            var p = world.Player;
            p.MoveRight = true;
            Run(world, 60);
            // The player stops at 512 - 32 - 30 = 450 on the right, and at 64 + 32 + 30 = 126 on
            // the left.
            Assert.Equal(512 - 32 - 30, p.Position.X);
            Assert.Equal(0f, p.Velocity.X);
            p.MoveRight = false;
            p.MoveLeft = true;
            Run(world, 90);
            Assert.Equal(64 + 32 + 30, p.Position.X);
            Assert.Equal(0f, p.Velocity.X);
        }

        [Fact]
        public void JumpRisesCrestsAndLands()
        {
            var world = FloorWorld();
            var p = world.Player;
            float floorY = p.Position.Y;
            int jumped = 0, crests = 0;
            p.Jumped += (s, e) => jumped++;
            p.JumpCrestReached += (s, e) => crests++;
            p.Jump();
            // Jump sets the upward speed at once, before any update runs.
            Assert.Equal(-20f, p.Velocity.Y);
            Run(world, 1);
            Assert.Equal(PlayerEntity.MotionState.Rising, p.State);
            Run(world, 100);
            Assert.Equal(1, jumped);
            Assert.Equal(1, crests);
            // Over 100 frames the jump raises Jumped and JumpCrestReached once each, and the
            // player returns to the floor height and to idling.
            Assert.Equal(floorY, p.Position.Y);
            Assert.Equal(PlayerEntity.MotionState.Idling, p.State);
        }

        [Fact]
        public void JumpInAirDoesNothingWithoutAbilities()
        {
            var world = FloorWorld();
            var p = world.Player;
            p.Jump();
            Run(world, 20);
            float vy = p.Velocity.Y;
            p.Jump();
            // Twenty frames into a jump the player is still airborne; with no abilities, a second
            // Jump leaves the velocity unchanged.
            Assert.Equal(vy, p.Velocity.Y);
        }

        [Fact]
        public void CeilingStopsTheRise()
        {
            // A ceiling tile two tiles above the player's head.
            var world = FloorWorld(new Vector2(320, 384));
            var p = world.Player;
            p.Jump();
            float top = p.Position.Y;
            for (int i = 0; i < 20; i++)
            {
                Run(world, 1);
                top = Math.Min(top, p.Position.Y);
            }
            // The highest point reached is 384 + 32 + 52.5 = 468.5, so the rise stops under the
            // tile.
            Assert.Equal(384 + 32 + 52.5f, top);
        }

        [Fact]
        public void WallStickGripsAndClimbNeedsUpgrade()
        {
            // A column of wall tiles at X 448 spans rows 2 to 9, that is Y 128 to 576.
            var wall = Enumerable.Range(2, 8).Select(y => new Vector2(448, y * 64)).ToArray();
            var world = FloorWorld(wall);
            var p = world.Player;
            p.CanWallStick = true;
            p.MoveRight = true;
            p.Jump();
            Run(world, 12);
            p.GravitySpecial = true;
            Run(world, 6);
            Assert.Equal(PlayerEntity.MotionState.Gripping, p.State);
            float y = p.Position.Y;
            Run(world, 10);
            // Once gripping, the player does not slide for 10 frames.
            Assert.Equal(y, p.Position.Y);

            p.MoveUp = true;
            Run(world, 2);
            // Up without CanClimb does not move the player; with it, two frames climb 6 units.
            Assert.Equal(y, p.Position.Y);
            p.CanClimb = true;
            Run(world, 2);
            Assert.Equal(PlayerEntity.MotionState.Climbing, p.State);
            Assert.Equal(y - 6f, p.Position.Y);
        }

        [Fact]
        public void GravitySpecialNeedsAnAbility()
        {
            var world = FloorWorld();
            var p = world.Player;
            float floorY = p.Position.Y;
            p.GravitySpecial = true;
            // Without an ability, setting GravitySpecial is ignored and reads back false.
            Assert.False(p.GravitySpecial);

            // Wall stick alone holds only at a wall: away from one the jump still falls back.
            p.CanWallStick = true;
            p.Jump();
            p.GravitySpecial = true;
            Run(world, 100);
            // With wall stick alone and no wall nearby, the jump still comes back down to the
            // floor.
            Assert.Equal(floorY, p.Position.Y);
        }

        [Fact]
        public void GlideSlowsTheFall()
        {
            var world = FloorWorld();
            var p = world.Player;
            p.CanGlide = true;
            world.SpawnPlayer(new Vector2(288, -3000));
            Run(world, 60);
            // Spawning high up leaves room to reach terminal velocity within 60 frames.
            Assert.Equal(World.TerminalVelocity, p.Velocity.Y);
            p.GravitySpecial = true;
            Run(world, 40);
            Assert.Equal(PlayerEntity.MotionState.Gliding, p.State);
            // Gliding brings the fall speed near 4.5, and GlideLonger near 3, each within 0.6.
            Assert.InRange(p.Velocity.Y, 4.5f - 0.6f, 4.5f + 0.6f);
            p.CanGlideLonger = true;
            Run(world, 10);
            Assert.InRange(p.Velocity.Y, 3f - 0.6f, 3f + 0.6f);
        }

        [Fact]
        public void DoubleJumpOnlyNearTheCrest()
        {
            var world = FloorWorld();
            var p = world.Player;
            p.CanDoubleJump = true;
            p.Jump();
            Run(world, 2);
            p.Jump();
            // Two frames into the jump the second Jump is refused: the velocity is just -20 plus
            // two frames of gravity.
            Assert.Equal(-20f + 2 * World.Gravity, p.Velocity.Y, 3);
            Run(world, 17);
            Assert.True(Math.Abs(p.Velocity.Y) <= 8);
            p.Jump();
            // Near the crest, where the vertical speed is at most 8, the double jump sets -15.
            Assert.Equal(-15f, p.Velocity.Y);
            Run(world, 20);
            float vy = p.Velocity.Y;
            p.Jump();
            // A third Jump later in the same flight is refused.
            Assert.Equal(vy, p.Velocity.Y);

            Run(world, 100);
            p.CanDoubleJumpHigher = true;
            p.Jump();
            Run(world, 19);
            p.Jump();
            // With CanDoubleJumpHigher, the double jump near the crest sets -20 instead of -15.
            Assert.Equal(-20f, p.Velocity.Y);
        }

        [Fact]
        public void GeyserJumpIsHigherAndSilent()
        {
            var world = FloorWorld();
            var p = world.Player;
            world.PlaceGeysers(new[] { new Vector2(320, 576) });
            // The geyser sits on the floor right where the player stands, and IsOnGeyser reports
            // its position.
            Assert.Equal(new Vector2(320, 576), p.IsOnGeyser);
            int jumped = 0;
            p.Jumped += (s, e) => jumped++;
            p.Jump();
            Assert.Equal(-30f, p.Velocity.Y);
            // The geyser jump is faster than a normal jump (-30 instead of -20) and does not raise
            // Jumped.
            Assert.Equal(0, jumped);
        }

        [Fact]
        public void TopineChargeSpeedsUpForTwoSeconds()
        {
            var world = FloorWorld();
            var p = world.Player;
            p.ChargeTopine();
            // Without FasterOnTopine, ChargeTopine does nothing.
            Assert.False(p.IsTopineCharged);

            p.FasterOnTopine = true;
            int exits = 0;
            p.TopineChargeExit += (s, e) => exits++;
            p.ChargeTopine();
            Assert.True(p.IsTopineCharged);
            p.MoveRight = true;
            Run(world, 15);
            Assert.Equal(11f, p.Velocity.X);
            Run(world, 110);
            Assert.False(p.IsTopineCharged);
            // After 125 frames the charge is over, and TopineChargeExit has been raised once.
            Assert.Equal(1, exits);
            Run(world, 10);
            // Ten frames later the walking speed is back to the normal 6.
            Assert.Equal(6f, p.Velocity.X);

            p.IsFastestOnTopine = true;
            p.ChargeTopine();
            Run(world, 12);
            // With IsFastestOnTopine, a new charge raises the speed to 16.
            Assert.Equal(16f, p.Velocity.X);
            Run(world, 130);
        }

        [Fact]
        public void StormpodBreaksTheFourBoxesAroundThePlayer()
        {
            var world = new World();
            var pos = new Vector2(640, 640);
            var near = new[] { new Vector2(704, 640), new Vector2(576, 640), new Vector2(640, 512), new Vector2(640, 768) };
            // The near tiles lie 64 to the left and right and 128 above and below. The far tiles
            // include the player's own tile, one further right, one higher up and one diagonal.
            var far = new[] { new Vector2(640, 640), new Vector2(832, 640), new Vector2(640, 352), new Vector2(704, 512) };
            world.PlaceBreakableTiles(near.Concat(far).ToArray());
            world.DetonateStormpod(pos, 1);
            // World's private list is read once; the second detonation must empty this same list
            // object.
            var breakTiles = (List<TileEntity>)GameDriver.Get(world, "breakTiles");
            // A detonation with 1 removes only the four near tiles and keeps the far ones in their
            // placed order.
            Assert.Equal(far, breakTiles.Select(t => t.Position));

            world.DetonateStormpod(pos, 2);
            // A detonation with 2 from the same spot removes all the rest, including the player's
            // own tile and the diagonal one.
            Assert.Empty(breakTiles);
        }
    }
}
