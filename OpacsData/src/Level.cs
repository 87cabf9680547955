using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace OpacsData
{
    /// <summary>
    /// One level, loaded as an XML asset. MapAsset names the map and alpha-map images (one pixel a
    /// tile); (-1, -1) in StatueLocation or BigMushroom means there is none.
    /// </summary>
    public class Level
    {
        public string Name { get; set; }
        public string MapAsset { get; set; }
        public int Music { get; set; }
        public Vector3 ThemeColor { get; set; }
        public string LoreData { get; set; }
        public LoreSymbol LoreSymbol { get; set; }
        public Vector2 StatueLocation { get; set; }
        public Ability AbilityFound { get; set; }
        public bool FlipStatue { get; set; }
        public Vector2 BigMushroom { get; set; }
        public List<SpawnPoint> SpawnPoints { get; set; } = new List<SpawnPoint>();
        public List<ExitBox> ExitBoxes { get; set; } = new List<ExitBox>();
        public List<Root> Roots { get; set; } = new List<Root>();
        public List<Horn> Horns { get; set; } = new List<Horn>();
    }

    public class SpawnPoint
    {
        public int Id { get; set; }
        public Vector2 Location { get; set; }
    }

    public class ExitBox
    {
        public Rectangle Bounds { get; set; }
        public Rectangle SourceRectangle { get; set; }
        public string DestinationLevel { get; set; }
        public int DestinationSpawnPointId { get; set; }
    }

    public class Root
    {
        public Vector2 Position { get; set; }
        /// <summary>
        /// The root's own bit in the player's root flags.
        /// </summary>
        public ulong IdFlag { get; set; }
    }

    public class Horn
    {
        public Vector2 Position { get; set; }
        public int Variant { get; set; }
    }

    /// <summary>
    /// The controller symbol drawn with a level's lore: Symbol is Start, RJ, LT or Y.
    /// </summary>
    public class LoreSymbol
    {
        public string Symbol { get; set; }
        public Vector2 Position { get; set; }
        public float Scale { get; set; }
    }

    /// <summary>
    /// The player's abilities, one bit each; the other names are the same bits as the pause
    /// screen and the statue icons call them.
    /// </summary>
    [Flags]
    public enum Ability
    {
        None = 0,
        Overfloat = 1,
        OverfloatScale = 2,
        Glide = 4,
        GlideLonger = 8,
        StormPod = 16,
        GoldenStormpod = 32,
        WallStick = 64,
        Climb = 128,
        DoubleJump = 256,
        DoubleJumpHigher = 512,
        Topine = 1024,
        GoldenTopine = 2048,

        Sprint = Overfloat,
        FloatAbility = Overfloat,
        FloatAbilityUp = OverfloatScale,
        WingAbility = Glide,
        WingAbilityUp = GlideLonger,
        AttackAbility = StormPod,
        AttackAbilityUp = GoldenStormpod,
        WallAbility = WallStick,
        WallAbilityUp = Climb,
        DoubleJumpAbility = DoubleJump,
        DoubleJumpAbilityUp = DoubleJumpHigher,
        DashAbility = Topine,
        DashAbilityUp = GoldenTopine,
        SerpentSwim = Overfloat,
        SerpentGlide = Glide,
        SerpentReset = StormPod,
        SerpentClimb = WallStick,
        SerpentBoost = DoubleJump,
        SerpentDash = Topine
    }
}
