/*
 * Loads a level from a serialized Level asset plus a colour-coded map image and a matching alpha
 * image, then draws it every frame with the camera offset applied. LoadLevel resets the per-level
 * state, reads one map pixel per 64x64 cell, and sorts each cell into background tiles, foreground
 * tiles, collision positions or entity positions such as geysers, mushrooms, topines, the core and
 * breakable tiles. Draw renders these layers in a fixed order and also advances several display
 * transitions. Player events raised through IPlayerService start root pickups, the ability fade,
 * breakable-tile fades and geyser spouts, and Update drives the breakable-tile fade and the core
 * sound.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using OpacsData;
using PeltaTro.Elements;
using PeltaTro.Utilities;
#endregion

namespace PeltaTro.Components {
    /// <summary>
    /// Manages the display for a specified level.
    /// </summary>
    public class LevelComponent : DrawableGameComponent {
        #region Constants and Fields

        /// <summary>
        /// Tile type indices: each value indexes srcRects and is the value tileTypeTable yields for
        /// a map colour, so the three must stay in step.
        /// </summary>
        public static readonly int BackgroundTile1 = 0;
        public static readonly int BackgroundTile2 = 1;
        public static readonly int BackgroundTile3 = 2;
        public static readonly int CaveTile1 = 3;
        public static readonly int CaveTile2 = 4;
        public static readonly int CaveVeins1 = 5;
        public static readonly int CaveVeins2 = 6;
        public static readonly int EdgeTile1 = 7;
        public static readonly int EdgeTile2 = 8;
        public static readonly int CaveMushroom = 9;
        public static readonly int CaveHole = 10;
        public static readonly int RootHolder = 11;
        public static readonly int BlackTile = 12;
        public static readonly int BreakTile = 13;
        public static readonly int StoneTile1 = 14;
        public static readonly int StoneTile2 = 15;
        public static readonly int PillarTile1 = 16;
        public static readonly int PillarTile2 = 17;
        public static readonly int PillarTile3 = 18;
        public static readonly int PillarTile4 = 19;
        public static readonly int PillarTile5 = 20;
        public static readonly int PillarTile6 = 21;
        public static readonly int PillarTile7 = 22;
        public static readonly int PillarTile8 = 23;
        public static readonly int PillarTile9 = 24;
        public static readonly int PillarTile10 = 25;
        public static readonly int PillarTile11 = 26;
        /// <summary>
        /// One past the highest index (26), used to size srcRects; adding a tile type means raising
        /// this and filling the new srcRects slot.
        /// </summary>
        public static readonly int NumTileTypes = 27;
        /// <summary>
        /// Every map pixel becomes one cell of this size, so world coordinates are map pixel
        /// coordinates times 64, and a 50x30 map gives a 3200x1920 level.
        /// </summary>
        public static readonly int TileWidth = 64;
        public static readonly int TileHeight = 64;

        /// <summary>
        /// These paths start with Content/ because they are loaded through the component's own
        /// ContentManager, which Initialize creates without setting a root directory.
        /// </summary>
        public static readonly string LevelPath = @"Content/Levels/";
        public static readonly string MapPath = @"Content/Levels/Maps/";
        public static readonly string AlphaPath = @"Content/Levels/AlphaMaps/";

        /// <summary>
        /// Sentinel the level data uses for an absent position; LoadLevel compares BigMushroom
        /// against it and compares StatueLocation against the same (-1, -1) value.
        /// </summary>
        private static readonly Vector2 NullVector = new Vector2(-1, -1);

        /// <summary>
        /// Holds only the level definition and the map images; shared textures and sounds go
        /// through Game.Content, so the Unload at the start of LoadLevel leaves those loaded.
        /// </summary>
        private ContentManager content;
        private SpriteFont font;
        private Level level;
        private Texture2D tileTexture;
        private Texture2D geyserTexture;
        private Texture2D rootTexture;
        private Texture2D rootCollectedTexture;
        private Texture2D mushroomTexture;
        private Texture2D topineTexture;
        private Texture2D clawTexture;
        private Texture2D doorsTexture;
        private Texture2D statueTexture;
        private Texture2D glowCore;
        private Texture2D abilities;
        private Texture2D geyserSpout;
        private SpriteFont rootFont;
        private Texture2D bigMushroomTexture;
        private Texture2D hornTexture;
        private Texture2D logo;
        private SpriteAnimationPlayer topinePlayer;
        private SoundEffect coreBumpSound;

        /// <summary>
        /// Per-cell alpha indexed [x, y], taken from the red channel of the alpha image and copied
        /// into the foreground and ordinary background tiles.
        /// </summary>
        private int[,] levelTilesAlpha;
        /// <summary>
        /// Maps an exact map pixel colour to a tile type; any colour not in this table and not
        /// handled as a marker makes LoadLevel throw.
        /// </summary>
        private Dictionary<Color, int> tileTypeTable;

        /// <summary>
        /// Both tile lists are rebuilt on every LoadLevel; list order is draw order, so a backing
        /// tile added before its cell's tile is drawn first.
        /// </summary>
        private List<Tile> backgroundTiles;
        private Texture2D overlayTexture;
        private List<Tile> foregroundTiles;
        /// <summary>
        /// Map size in cells, equal to the map image's pixel size; TotalWidth, TotalHeight and the
        /// overlay loop depend on it.
        /// </summary>
        private int tilesWide;
        private int tilesHigh;

        /// <summary>
        /// Taken directly from the Level asset; GetSpawnPointById searches it.
        /// </summary>
        private List<SpawnPoint> spawnPoints;
        private Ability statueAbility;
        /// <summary>
        /// Source rectangle in the tile texture for each tile type, filled in Initialize; Draw
        /// indexes it with Tile.TileType.
        /// </summary>
        private Rectangle[] srcRects = new Rectangle[NumTileTypes];
        /// <summary>
        /// Set only when the level supplies a position other than NullVector; drawn at that
        /// position without the half-tile shift used for the other entities.
        /// </summary>
        private Vector2? bigMushroom = null;

        /// <summary>
        /// Cell centres in world pixels (x * 64, y * 64); Draw subtracts half a tile so the 64x64
        /// image covers the same area as the cell's tile.
        /// </summary>
        private List<Vector2> geyserPositions = new List<Vector2>();
        /// <summary>
        /// Hit rectangle for the core, aligned to the cell's grid point rather than shifted by half
        /// a tile like the drawn image.
        /// </summary>
        private Rectangle? coreRectangle;
        private Vector2? corePosition;
        /// <summary>
        /// Replaced by the level's root list in LoadLevel; each entry is drawn as a filled root
        /// holder.
        /// </summary>
        private List<Root> roots = new List<Root>();
        private List<Vector2> topinePositions = new List<Vector2>();
        private List<Vector2> mushroomPositions = new List<Vector2>();
        /// <summary>
        /// Stored from the Level asset on every load; nothing else in this component reads it.
        /// </summary>
        private string loreData;
        private List<ExitBox> exitBoxes = new List<ExitBox>();
        private List<Vector2> edgeTilePositions = new List<Vector2>();
        /// <summary>
        /// Cell centres of breakable tiles; a stormpod moves the ones in range into fadingTiles,
        /// and the rest are sent back to the world as collision when the fade ends.
        /// </summary>
        private List<Vector2> breakTilePositions = new List<Vector2>();
        /// <summary>
        /// Tiles broken by a stormpod and still fading out; emptied when fadingTilesTransition
        /// reaches Off.
        /// </summary>
        private List<Vector2> fadingTiles = new List<Vector2>();
        private List<Horn> horns = new List<Horn>();
        /// <summary>
        /// Set from outside through CoreLit; Update compares it with coreLitPrevious so the bump
        /// sound plays once when the core lights, not on every frame it stays lit.
        /// </summary>
        private bool coreLit;
        private bool coreLitPrevious;
        private Vector2? statuePosition = null;
        private Rectangle? abilityRectangle = null;

        /// <summary>
        /// Collected-root effects whose fade has finished; Root_Completed queues them here and Draw
        /// removes them from rootFades after its loop over that list.
        /// </summary>
        private List<CollectedItem> rootFadesDead = new List<CollectedItem>();
        private List<CollectedItem> rootFades = new List<CollectedItem>();
        /// <summary>
        /// Drives the on-screen root count panel: a pickup makes it enter, reaching Normal starts
        /// displayCountdown, and the timeout makes it exit.
        /// </summary>
        private TransitionManager rootDisplay = new TransitionManager();
        /// <summary>
        /// Time the root count panel stays fully shown before it starts fading out.
        /// </summary>
        private Countdown displayCountdown = new Countdown(TimeSpan.FromSeconds(2));
        /// <summary>
        /// Non-null only while the collected ability icon rises and fades from the statue; its
        /// Completed handler resets it and abilityRectangle.
        /// </summary>
        private CollectedItem abilityFade  = null;
        /// <summary>
        /// Drives the spout height for the active geyser; Draw advances it, so the spout only
        /// animates while the component is drawn.
        /// </summary>
        private TransitionManager geyserTransition = new TransitionManager();
        /// <summary>
        /// Fades broken tiles out over 0.25 s; it advances in Update, and its completion handler
        /// rebuilds the breakable collision.
        /// </summary>
        private TransitionManager fadingTilesTransition = new TransitionManager();
        /// <summary>
        /// True from a geyser jump until geyserTransition reaches Off; Draw only updates and draws
        /// the spout while it is set.
        /// </summary>
        private bool geyserIsActive;
        private Vector2 activeGeyser;

        /// <summary>
        /// Source rectangles in the geyser spout texture, in the order Draw uses them: index 0 at
        /// the base, 1 at the tip, 2 stretched between.
        /// </summary>
        private Rectangle[] geyserSources = new Rectangle [] {
            new Rectangle(0, 61, 74, 46),                    // bottom
            new Rectangle(0, 0, 77, 61),                     // top
            new Rectangle(151, 0, 34, 120)                   // middle
        };

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves all setup to Initialize and LoadLevel; Draw needs LoadLevel to have run, because
        /// it reads level and the tile lists.
        /// </summary>
        public LevelComponent(Game game)
            : base(game) {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Hides the base Game property with the game's own type; the as cast yields null for any
        /// other Game, and every member access through it would then throw.
        /// </summary>
        public new OpacsGame Game {
            get { return base.Game as OpacsGame; }
        }

        public Level Level {
            get { return level; }
        }

        public List<SpawnPoint> SpawnPoints {
            get { return spawnPoints; }
        }

        public List<ExitBox> ExitBoxes {
            get { return exitBoxes; }
        }

        /// <summary>
        /// World size in pixels from the last loaded map, for example 40 cells wide gives 2560.
        /// </summary>
        public int TotalWidth {
            get { return tilesWide * TileWidth; }
        }

        public int TotalHeight {
            get { return tilesHigh * TileHeight; }
        }

        /// <summary>
        /// Positions of collision tiles (both edge and both stone types), in cell-centre world
        /// pixels, rebuilt by LoadLevel.
        /// </summary>
        public List<Vector2> EdgeTilePositions {
            get { return edgeTilePositions; }
            set { edgeTilePositions = value; }
        }

        /// <summary>
        /// Settable, but LoadLevel clears and refills the same list, and stormpods remove entries
        /// from it.
        /// </summary>
        public List<Vector2> BreakTilePositions {
            get { return breakTilePositions; }
            set { breakTilePositions = value; }
        }

        public List<Vector2> GeyserPositions {
            get { return geyserPositions; }
        }

        public Rectangle? CoreRectangle {
            get { return coreRectangle; }
        }

        public List<Root> RootPositions {
            get { return roots; }
        }

        /// <summary>
        /// Setting this to true plays the core bump sound on the next Update, if it was false on
        /// the previous one.
        /// </summary>
        public bool CoreLit {
            get { return coreLit; }
            set { coreLit = value; }
        }

        public List<Vector2> TopinePositions {
            get { return topinePositions; }
            set { topinePositions = value; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised at the very end of LoadLevel, after the tiles, entities and music have been set
        /// up.
        /// </summary>
        public event EventHandler LevelLoaded;

        #endregion

        #region DrawableGameComponent Methods

        /// <summary>
        /// Allows the game component to perform any initialization it needs to
        /// before starting to run. This is where it can query for any required
        /// services and load any non-graphic related content.
        /// </summary>
        public override void Initialize() {
            // A separate manager, so unloading level assets here does not unload the shared assets
            // loaded through Game.Content.
            content = new ContentManager(Game.Services);

            // Runs base initialisation before the service lookup and the table set-up below.
            base.Initialize();

            // register with the player service to be notified of valid collectibles
            IPlayerService player = Game.Services.GetService(
                typeof(IPlayerService)) as IPlayerService;
            // Subscribes only if the player service is already registered when this component
            // initialises; otherwise no pickups, stormpods or geyser jumps reach it.
            if (player != null) {
                player.RootCollected += Player_RootCollected;
                player.AbilityCollected += Player_AbilityCollected;
                player.StormpodDetonated += Player_StormpodDetonated;
                player.GeyserJumped += Player_GeyserJumped;
            }

            // set the overlay state to off by default
            rootDisplay.ExitImmediate(false);
            // The panel enters on each root pickup; this handler then starts the countdown that
            // makes it leave.
            rootDisplay.TransitionComplete += RootDisplay_TransitionComplete;
            displayCountdown.TimeOut += DisplayCountdown_TimeOut;

            // Only the exit duration matters here, because a stormpod jumps the transition
            // straight to entered and then exits.
            fadingTilesTransition.ExitDuration = TimeSpan.FromSeconds(0.25);
            fadingTilesTransition.TransitionComplete += 
                FadingTileTransition_TransitionComplete;


            // initialize tile source rectangles
            srcRects[ 0] = new Rectangle(256,   0, 64, 64);
            srcRects[ 1] = new Rectangle(320,   0, 64, 64);
            srcRects[ 2] = new Rectangle(256,  64, 64, 64);
            srcRects[ 3] = new Rectangle(128, 192, 64, 64);
            srcRects[ 4] = new Rectangle(192, 128, 64, 64);
            srcRects[ 5] = new Rectangle(192, 192, 64, 64);
            srcRects[ 6] = new Rectangle(320, 128, 64, 64);
            srcRects[ 7] = new Rectangle(256, 192, 64, 64);
            srcRects[ 8] = new Rectangle(384,  64, 64, 64);
            srcRects[ 9] = new Rectangle(384,   0, 64, 64);
            srcRects[10] = new Rectangle(320,  64, 64, 64);
            srcRects[11] = new Rectangle(256, 128, 64, 64);
            srcRects[12] = new Rectangle(384, 128, 64, 64);
            srcRects[13] = new Rectangle(192,   0, 64, 64);
            srcRects[14] = new Rectangle(192,  64, 64, 64);
            srcRects[15] = new Rectangle(  0, 128, 64, 64);
            srcRects[16] = new Rectangle( 64, 192, 64, 64);
            srcRects[17] = new Rectangle( 64,  64, 64, 64);
            srcRects[18] = new Rectangle(128,   0, 64, 64);
            srcRects[19] = new Rectangle(  0,   0, 64, 64);
            srcRects[20] = new Rectangle( 64,   0, 64, 64);
            srcRects[21] = new Rectangle(  0,  64, 64, 64);
            srcRects[22] = new Rectangle(  0, 192, 64, 64);
            srcRects[23] = new Rectangle( 64, 128, 64, 64);
            srcRects[24] = new Rectangle(128, 128, 64, 64);
            srcRects[25] = new Rectangle(320, 192, 64, 64);
            srcRects[26] = new Rectangle(128,  64, 64, 64);

            // initialize tile type scanning table
            tileTypeTable = new Dictionary<Color, int> ();
            // Keys are exact colours including alpha (opaque here), so a map pixel off by one
            // channel value misses the table; adding a colour already present would make Add
            // throw.
            tileTypeTable.Add(new Color(  0,   0,   0),  0);    // background
            tileTypeTable.Add(new Color( 64,  64,  64),  1);
            tileTypeTable.Add(new Color(128, 128, 128),  2);
            tileTypeTable.Add(new Color(  0, 255, 144),  3);
            tileTypeTable.Add(new Color(  0, 255,  33),  4);
            tileTypeTable.Add(new Color(182, 255,   0),  5);
            tileTypeTable.Add(new Color(255, 216,   0),  6);
            tileTypeTable.Add(new Color(  0,  38, 255),  7);
            tileTypeTable.Add(new Color(  0,  19, 127),  8);
            tileTypeTable.Add(new Color(  0, 148, 255),  9);
            tileTypeTable.Add(new Color(  0, 255, 255), 10);
            tileTypeTable.Add(new Color(255, 106,   0), 11);    // used for background
            tileTypeTable.Add(new Color(255, 255, 255), 12);
            tileTypeTable.Add(new Color(127, 106,   0), 13);
            tileTypeTable.Add(new Color( 72,   0, 255), 14);
            tileTypeTable.Add(new Color(255,   0, 110), 15);
            tileTypeTable.Add(new Color(218, 255, 127), 16);
            tileTypeTable.Add(new Color(127, 255, 142), 17);
            tileTypeTable.Add(new Color(127, 255, 255), 18);
            tileTypeTable.Add(new Color(161, 127, 255), 19);
            tileTypeTable.Add(new Color(255, 178, 127), 20);
            tileTypeTable.Add(new Color(127,  63,  91), 21);
            tileTypeTable.Add(new Color(127,  89,  63), 22);
            tileTypeTable.Add(new Color( 63, 127,  71), 23);
            tileTypeTable.Add(new Color( 80,  63, 127), 24);
            tileTypeTable.Add(new Color(192, 192, 192), 25);
            tileTypeTable.Add(new Color(127, 116,  63), 26);

            // set up the geyser spout animation
            geyserTransition.EnterDuration = TimeSpan.FromSeconds(0.33);
            // A spout rises over 0.33 s and sinks over 0.66 s; it starts fully off so nothing is
            // drawn before the first jump.
            geyserTransition.ExitDuration = TimeSpan.FromSeconds(0.66);
            geyserTransition.ExitImmediate(false);
            geyserIsActive = false;
            activeGeyser = Vector2.Zero;
            // Turns the rise into a fall on reaching Normal and hides the spout on reaching Off.
            geyserTransition.TransitionComplete += GeyserTransition_TransitionComplete;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load the level.
        /// </summary>
        /// <param name="levelConfig">
        /// data asset containing the serialized data for the level</param>
        public void LoadLevel(string levelConfig) {
            // clear duplicates from level-specific entities
            content.Unload();

            // Lists filled cell by cell below are cleared so a reload does not add to the previous
            // level's entities.
            horns.Clear();
            breakTilePositions.Clear();
            mushroomPositions.Clear();
            topinePositions.Clear();
            geyserPositions.Clear();
            roots.Clear();
            coreRectangle = null;
            corePosition = null;
            statuePosition = null;
            abilityRectangle = null;
            abilityFade = null;
            bigMushroom = null;
            statueAbility = Ability.None;
            // New tile lists rather than Clear, so the previous level's tiles are dropped whole.
            backgroundTiles = new List<Tile>();
            foregroundTiles = new List<Tile>();
            // Must run before the topine animation reset at the end of this method, because
            // topinePlayer is created here.
            ReloadContent();

            // load the level definition
            level = content.Load<Level>(LevelPath + levelConfig);

            // unpack important data
            spawnPoints = level.SpawnPoints;
            // Spawn points and exit boxes come straight from the asset and are not cleared or
            // merged with the previous level's.
            exitBoxes = level.ExitBoxes;
            loreData = level.LoreData;

            // import the ability state if we need to
            if (level.StatueLocation != new Vector2(-1, -1)) {
                // statueAbility must be set before CheckIfAbilityAcquired, which reads it to
                // choose the icon; abilityRectangle was reset to null above, so an owned ability
                // shows no icon.
                statuePosition = level.StatueLocation;
                statueAbility = level.AbilityFound;
                CheckIfAbilityAcquired();
            }

            // These replace the lists that were cleared above, so roots and horns now come only
            // from the level asset.
            roots = level.Roots;
            horns = level.Horns;

            // load the map asset and build the map
            Texture2D map = content.Load<Texture2D>(MapPath + level.MapAsset);
            // Checked before tilesWide and tilesHigh are set, so a missing map stops the load with
            // the asset name.
            if (null == map) {
                throw new ArgumentException(level.MapAsset);
            }
            // One map pixel per cell, so the map image size is the level size in cells.
            tilesWide = map.Width;
            tilesHigh = map.Height;

            // trying to build everything in one pass
            // first we load the primary map data
            Color[] colors = new Color[map.Width * map.Height];
            // GetData fills the array row by row, so cell (x, y) is at x + y * width; on a 40-wide
            // map, cell (3, 2) is element 83.
            map.GetData(colors);

            // now we load the alpha mask
            Texture2D mapAlpha = content.Load<Texture2D>(AlphaPath + level.MapAsset);
            Color[] colorsAlpha = new Color[map.Width * map.Height];
            mapAlpha.GetData(colorsAlpha);

            // convert the alpha mask into the matrix
            levelTilesAlpha = new int[map.Width, map.Height];
            if (null == mapAlpha) {
                // this should not happen
                for (int y = 0; y < mapAlpha.Height; y++) {
                    for (int x = 0; x < mapAlpha.Height; x++) {
                        levelTilesAlpha[x, y] = 255;
                    }
                }
            } else {
                // The alpha image is read with the main map's width as the row stride, so it must
                // be the same size as the map.
                for (int y = 0; y < mapAlpha.Height; y++) {
                    for (int x = 0; x < mapAlpha.Width; x++) {
                        // Only the red channel is used as the cell's alpha, 0 to 255.
                        levelTilesAlpha[x, y] = colorsAlpha[x + y * map.Width].R;
                    }
                }
            }

            // loop through the image data and build the level
            edgeTilePositions.Clear();
            // Marker colours are checked first; each marker records an entity position and, except
            // for breakable tiles, also lays an opaque background tile so the cell has a floor
            // under the entity.
            for (int y = 0; y < map.Height; y++) {
                for (int x = 0; x < map.Width; x++) {
                    // Entity positions are cell centres (x * 64, y * 64), while tile positions are
                    // top-left corners half a tile up and left; for cell (3, 2) that is (192, 128)
                    // versus (160, 96).
                    if (colors[x + y * map.Width] == new Color(178,   0, 255)) {
                        // geyser locations
                        geyserPositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile1;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color( 87,   0, 127)) {
                        // geyser locations
                        geyserPositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile2;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color( 33,   0, 127)) {
                        // geyser locations
                        geyserPositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile3;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color(127, 146, 255)) {
                        // topine locations
                        topinePositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile2;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color(255,   0,   0)) {
                        // mushroom locations
                        mushroomPositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile1;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color(127,   0,   0)) {
                        // mushroom locations
                        mushroomPositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile2;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color(127,   0,  55)) {
                        // mushroom locations
                        mushroomPositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                        // intended location for the tile
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile3;
                        backgroundTiles.Add(tile);

                    } else if (colors[x + y * map.Width] == new Color( 38, 127,   0)) {
                        // core location
                        corePosition = new Vector2(x * TileWidth, y * TileHeight);
                        coreRectangle = new Rectangle(x * TileWidth, y * TileHeight,
                            TileWidth, TileHeight);
                        
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = BackgroundTile1;
                        backgroundTiles.Add(tile);
                    } else if (colors[x + y * map.Width] == new Color(255, 106,   0)) {
                        Tile tile = new Tile();
                        tile.Position = new Vector2(
                            x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                        tile.Alpha = 255;
                        tile.TileType = RootHolder;
                        backgroundTiles.Add(tile);
                    } else if (colors[x + y * map.Width] == new Color(127, 106,   0)) {
                        // death lens locations
                        breakTilePositions.Add(new Vector2(x * TileWidth, y * TileHeight));

                    } else {
                        // Reached only by colours that are not markers; an unlisted colour throws
                        // KeyNotFoundException and stops the load.
                        int type = tileTypeTable[colors[x + y * map.Width]];

                        // These types go to the foreground list, drawn with the level tint after
                        // the overlay; every other type goes to the background list and is drawn
                        // untinted.
                        if (type == EdgeTile1 || type == EdgeTile2 || 
                            type == StoneTile1 || type == StoneTile2 ||
                            type == CaveHole || type == CaveMushroom ||
                            type == CaveTile1 || type == CaveTile2 ||
                            type == CaveVeins1 || type == CaveVeins2 ||
                            type == BlackTile) {

                            // mark the collision locations
                            if (type == EdgeTile1 || type == EdgeTile2 ||
                                type == StoneTile1 || type == StoneTile2) {
                                // Only edge and stone tiles are recorded as collision positions,
                                // and they get no black backing tile.
                                edgeTilePositions.Add(new Vector2(x * TileWidth, y * TileHeight));
                            } else {
                                // Cave, vein, mushroom, hole and black cells get an opaque black
                                // tile first, so a partly transparent tile from the alpha image is
                                // drawn over black rather than over the background.
                                Tile back = new Tile();
                                back.Position = new Vector2(
                                    x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                                back.TileType = BlackTile;
                                back.Alpha = 255;
                                foregroundTiles.Add(back);
                            }

                            // intended location for the tile
                            Tile tile = new Tile();
                            tile.Position = new Vector2(
                                x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                            tile.TileType = type;
                            // The alpha image value for this cell, cast to byte; Draw multiplies
                            // it by the game alpha.
                            tile.Alpha = (byte) levelTilesAlpha[x, y];
                            foregroundTiles.Add(tile);

                        } else {
                            // Types 16 to 26 are the pillar range; this check depends on those
                            // constants staying contiguous.
                            if (type >= PillarTile1 && type <= PillarTile11) {
                                // add a background square behind the pillars
                                Tile back = new Tile();
                                back.Position = new Vector2(
                                    x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                                // The backing tile is opaque, so a partly transparent pillar still
                                // shows background behind it.
                                back.TileType = BackgroundTile2;
                                back.Alpha = 255;
                                backgroundTiles.Add(back);
                            }

                            // intended location for the tile
                            Tile tile = new Tile();
                            tile.Position = new Vector2(
                                x * TileWidth - TileWidth / 2, y * TileHeight - TileHeight / 2);
                            tile.TileType = type;
                            tile.Alpha = (byte) levelTilesAlpha[x, y];
                            // Ordinary background types, including the three background variants
                            // when they come from the table rather than from a marker colour.
                            backgroundTiles.Add(tile);
                        }
                    }
                }
            }

            // bigMushroom was reset to null above, so it stays unset for levels that supply the
            // sentinel.
            if (level.BigMushroom != NullVector) {
                bigMushroom = level.BigMushroom;
            }


            // reset the topine animation path
            topinePlayer.SetAnimationClipIndexCold(0, true, true);

            // try to play the music for the level, if it has music
            Game.PlaySong(level.Music);

            // fire the event marking the end of the load
            if (null != LevelLoaded) {
                // Listeners run after everything above, so they can read spawn points, exit boxes
                // and tile positions of the new level.
                LevelLoaded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Chooses the icon shown on the statue; leaves abilityRectangle untouched (null after a
        /// load) when there is no player service, when the player already has the ability, or when
        /// the ability matches no case below.
        /// </summary>
        private void CheckIfAbilityAcquired() {
            // check to see if it has been acquired yet
            IPlayerService player = Game.Services.GetService(
                typeof(IPlayerService)) as IPlayerService;
            // Without a player service ownership cannot be checked, so no icon is set up.
            if (null == player) {
                return;
            }

            // return early once acquired
            if ((player.Abilities & statueAbility) != Ability.None) {
                // A bitwise AND against the player's flags; any shared bit counts as owned, so a
                // statue ability that is None also falls through to the switch and matches no
                // case.
                return;
            }

            // otherwise build a rectangle to say which ability is being displayed
            switch (statueAbility) {
                // Each icon is a 128x128 cell on one row of the abilities texture; Draw scales it
                // down to 45x45.
                case Ability.SerpentReset:
                    abilityRectangle = new Rectangle(640, 0, 128, 128);
                    break;
                case Ability.SerpentDash:
                    abilityRectangle = new Rectangle(0, 0, 128, 128);
                    break;
                case Ability.SerpentClimb:
                    abilityRectangle = new Rectangle(384, 0, 128, 128);
                    break;
                case Ability.SerpentGlide:
                    abilityRectangle = new Rectangle(512, 0, 128, 128);
                    break;
                case Ability.SerpentBoost:
                    abilityRectangle = new Rectangle(128, 0, 128, 128);
                    break;
                case Ability.SerpentSwim:
                    abilityRectangle = new Rectangle(256, 0, 128, 128);
                    break;
            }
        }

        /// <summary>
        /// Linear search returning the first spawn point with a matching Id, so a duplicate Id
        /// after the first is never returned; an Id that is absent throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SpawnPoint GetSpawnPointById(int id) {
            // quick and dirty lookup
            foreach (SpawnPoint sp in spawnPoints) {
                if (sp.Id == id) {
                    return sp;
                }
            }

            // unspecified spawn point, throw an exception
            throw new ArgumentOutOfRangeException("Specified spawn point not in list");
        }

        /// <summary>
        /// Loads through Game.Content, so these assets survive the content.Unload at the start of
        /// LoadLevel; the topine animation is loaded and initialised again on each call.
        /// </summary>
        private void ReloadContent() {
            // reload all of our content assets
            coreBumpSound = Game.Content.Load<SoundEffect>("Audio/QuanCoreCol");
            // Single atlas for every tile type; srcRects gives the 64x64 region for each type.
            tileTexture = Game.Content.Load<Texture2D>("Textures/Tiles");
            geyserTexture = Game.Content.Load<Texture2D>("Textures/Geyser");
            rootTexture = Game.Content.Load<Texture2D>("Textures/RootHolderFilled");
            rootCollectedTexture = Game.Content.Load<Texture2D>("Textures/Root");
            statueTexture = Game.Content.Load<Texture2D>("Textures/Statue");
            clawTexture = Game.Content.Load<Texture2D>("Textures/HandsCore");
            mushroomTexture = Game.Content.Load<Texture2D>("Textures/MushroomPatch");
            topineTexture = Game.Content.Load<Texture2D>("Textures/Topine");
            doorsTexture = Game.Content.Load<Texture2D>("Textures/Doors");
            glowCore = Game.Content.Load<Texture2D>("Textures/GlowCore");
            abilities = Game.Content.Load<Texture2D>("Textures/Abilities");
            rootFont = Game.Content.Load<SpriteFont>("Fonts/MenuFont");
            overlayTexture = Game.Content.Load<Texture2D>("Textures/Overlay");
            geyserSpout = Game.Content.Load<Texture2D>("Textures/GeyserSpout");
            bigMushroomTexture = Game.Content.Load<Texture2D>("Textures/BigMushroom");
            hornTexture = Game.Content.Load<Texture2D>("Textures/Horn");
            font = Game.Content.Load<SpriteFont>("Fonts/CreditsFont");
            logo = Game.Content.Load<Texture2D>("Textures/EltaTiaLogo");
            // Replaced on each reload, so any clip state from the previous level is dropped.
            topinePlayer = Game.Content.Load<SpriteAnimationPlayer>("TopineAnimation");
            topinePlayer.Initialize();
        }

        /// <summary>
        /// Forces clip 1 when the flag is true and clip 0 otherwise; Draw also chooses between
        /// these two clips each frame from player.IsOverTopine.
        /// </summary>
        public void GrowTopine(bool flag){
            if (flag)
            {
                topinePlayer.ForceAnimationClip(1, true, false);
            }
            else
            {
                topinePlayer.ForceAnimationClip(0, true, false);
            }


        }

        #region DrawCredits method
        /// <summary>
        /// Positions are world coordinates shifted by the camera offset, so the text stays in place
        /// in the level as the camera moves; Draw calls this only on the level named CreditScreen.
        /// </summary>
        public void DrawCredits()
        {
            
            // Each call centres every line on the given point and moves 40 px down per line, so
            // three lines at y 1822 are drawn at 1822, 1862 and 1902.
            DrawMultilineText(new Vector2(410, 1822) + Game.CameraOffset, "Support\nIndie\nGames!");
            DrawMultilineText(new Vector2(1690, 852) + Game.CameraOffset, "Thank you\nXNA\nMVP's");
            Game.SpriteBatch.DrawString(font, "www.caveworks.example", new Vector2(980, 1546) + Game.CameraOffset, Color.White);
            DrawMultilineText(new Vector2(3158, 744) + Game.CameraOffset, "What's your\ncompletion time?");
            DrawMultilineText(new Vector2(2265, 1290) + Game.CameraOffset, "Visit our website\nand leave feedback");
            DrawMultilineText(new Vector2(2306, 1950) + Game.CameraOffset, "Tell a friend\nabout the\nIndie Games Channel");
            DrawMultilineText(new Vector2(4032, 1056) + Game.CameraOffset, "You've unlocked\nthe Secret\nDoor!");

            Game.SpriteBatch.Draw(logo, new Vector2(3144, 1526) + Game.CameraOffset, Color.White);
        }
        #endregion

        /// <summary>
        /// Draws through Game.SpriteBatch without calling Begin or End, so it must run inside a
        /// batch the caller has begun, as it does during Draw.
        /// </summary>
        public void DrawMultilineText(Vector2 position, string text)
        {
            // Splitting on a newline gives one entry per line; text with no newline is drawn as
            // one centred line.
            string[] lines = text.Split('\n');

            for(int i =0; i < lines.Length; i++)
            {
                // Half the measured size is used as the origin, so each line is centred on the
                // position rather than drawn from its top-left.
                Vector2 textCenter = font.MeasureString(lines[i]);
                Game.SpriteBatch.DrawString(font, lines[i], position, Color.DarkGreen, 0f, textCenter / 2, 1f, SpriteEffects.None, 0);
                // Fixed 40 px line step, independent of the font's own line spacing.
                position += new Vector2(0, 40f);
            }
        }


        /// <summary>
        /// Allows the game component to draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void Draw(GameTime gameTime) {
            // grab the player service
            IPlayerService player = Game.Services.GetService(
                typeof(IPlayerService)) as IPlayerService;
            // Unlike Initialize, which skips subscriptions when the service is missing, drawing
            // cannot proceed without the player's state, so it throws here.
            if (null == player) {
                throw new NullReferenceException("IPlayerService");
            }

            // determine color mask for all tiles
            Color drawColor = new Color(Color.White, Game.Alpha);
            // The theme colour's X, Y and Z become the red, green and blue bytes, so the level
            // data is expected to hold values from 0 to 255.
            Color tintColor = new Color((byte) level.ThemeColor.X, 
                (byte) level.ThemeColor.Y, (byte) level.ThemeColor.Z);
            // Tint used for foreground tiles, horns, breakable tiles, doors and geyser bases;
            // entities such as roots, the core, mushrooms and topines use untinted drawColor.
            Color tintColorAlpha = new Color(tintColor, Game.Alpha);

            // Background tiles are drawn untinted; only those whose rectangle meets the screen
            // rectangle are drawn, and the later layers are drawn without that check.
            foreach (Tile tile in backgroundTiles) {
                // The tile's own alpha from the alpha image, scaled by the game-wide alpha.
                Color tileColor = new Color(Color.White, (byte) (Game.Alpha * tile.Alpha));
                Rectangle rect = new Rectangle(
                    (int) (tile.Position.X + Game.CameraOffset.X),
                    (int) (tile.Position.Y + Game.CameraOffset.Y),
                    TileWidth, TileHeight);
                // Tile positions are top-left corners, so adding the camera offset gives the
                // screen rectangle directly.
                if (Game.ScreenRectangle.Intersects(rect)) {
                    Game.SpriteBatch.Draw(tileTexture, rect,
                        srcRects[tile.TileType], tileColor);
                }
            }

            // the horns should be drawn after the background tiles
            foreach (Horn horn in horns) {
                // Variant selects a quarter-turn rotation: 1 gives 0, 2 gives 90 degrees, 3 gives
                // 180 and 4 gives 270; any other value is left unrotated.
                float hornAngle = 0;
                switch (horn.Variant) {
                    default: break;
                    case 1: hornAngle = 0.0f; break;
                    case 2: hornAngle = MathHelper.PiOver2; break;
                    case 3: hornAngle = MathHelper.Pi; break;
                    case 4: hornAngle = MathHelper.ToRadians(270); break;
                }

                // this is the bounding box for the entire horn image
                Rectangle rect = new Rectangle(
                    (int) (horn.Position.X + Game.CameraOffset.X),
                    (int) (horn.Position.Y + Game.CameraOffset.Y), 64, 128);
                // The origin is Vector2.Zero, so the 64x128 horn turns about its top-left corner
                // and not its centre.
                Game.SpriteBatch.Draw(hornTexture, rect, null, tintColorAlpha,
                    hornAngle, Vector2.Zero, SpriteEffects.None, 0);
            }

            // draw the overlay across the level
            for (int x = 0; x < (tilesWide * TileWidth); x += overlayTexture.Width) {
                for (int y = 0; y < (tilesHigh * TileHeight); y += overlayTexture.Height) {
                    Game.SpriteBatch.Draw(overlayTexture,
                        new Vector2(x + Game.CameraOffset.X, y + Game.CameraOffset.Y),
                        new Color(Color.White, Game.Alpha * 0.5f));
                }
            }

            // draw the foreground tiles
            foreach (Tile tile in foregroundTiles) {
                // The tint's colour with this tile's alpha-image value scaled by the game alpha.
                Color tileColor = new Color(tintColorAlpha, (byte) (Game.Alpha * tile.Alpha));
                Rectangle rect = new Rectangle(
                    (int) (tile.Position.X + Game.CameraOffset.X),
                    (int) (tile.Position.Y + Game.CameraOffset.Y),
                    TileWidth, TileHeight);
                if (Game.ScreenRectangle.Intersects(rect)) {
                    Game.SpriteBatch.Draw(tileTexture, rect,
                        srcRects[tile.TileType], tileColor);
                }
            }

            // draw the foreground break tiles
            foreach (Vector2 position in breakTilePositions) {
                // Breakable positions are cell centres, so half a tile is subtracted to line them
                // up with the tile grid.
                Rectangle rect = new Rectangle(
                    (int) position.X + (int) Game.CameraOffset.X - TileWidth / 2,
                    (int) position.Y + (int) Game.CameraOffset.Y - TileHeight / 2,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(tileTexture, rect, srcRects[BreakTile],
                    tintColorAlpha);
            }

            // draw the fading
            foreach (Vector2 position in fadingTiles) {
                // All fading tiles share the one transition alpha, so tiles broken by a later
                // stormpod restart the fade for every tile still in the list.
                Color tile = new Color(tintColorAlpha, fadingTilesTransition.Alpha);
                Rectangle rect = new Rectangle(
                    (int) position.X + (int) Game.CameraOffset.X - TileWidth / 2,
                    (int) position.Y + (int) Game.CameraOffset.Y - TileHeight / 2,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(tileTexture, rect, srcRects[BreakTile], tile);
            }

            // draw the exit box transition walls
            foreach (ExitBox box in exitBoxes) {
                // The door image is 128x128, two cells square, anchored half a tile up and left of
                // the box's top-left corner.
                Rectangle rect = new Rectangle(
                    box.Bounds.X + (int) Game.CameraOffset.X - TileWidth / 2,
                    box.Bounds.Y + (int) Game.CameraOffset.Y - TileHeight / 2,
                    128, 128);
                Game.SpriteBatch.Draw(doorsTexture, rect, box.SourceRectangle,
                    tintColorAlpha);
            }

            // draw the foreground geyser position tiles
            foreach (Vector2 position in geyserPositions) {
                // Every geyser cell shows its base at all times; the spout below is drawn only for
                // the geyser last jumped from.
                Rectangle rect = new Rectangle(
                    (int) position.X - TileWidth / 2 
                        + (int) Game.CameraOffset.X,
                    (int) position.Y - TileHeight / 2
                        + (int) Game.CameraOffset.Y,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(geyserTexture, rect, tintColorAlpha);
            }

            // draw the active geyser
            if (geyserIsActive) {
                // Advancing here means the spout animation follows draw calls; its completion
                // handler reverses it and later clears geyserIsActive.
                geyserTransition.Update(gameTime);
                // Base piece placed 38 px left and 22 px above the geyser point, independent of
                // the transition.
                Vector2 bottomPosition = activeGeyser
                    + Game.CameraOffset - new Vector2(38, 22);
                // The tip rises 160 px over the full transition; at a position of 0.5 it sits 45 +
                // 80 = 125 px above the geyser point.
                Vector2 topPosition = activeGeyser
                    + Game.CameraOffset 
                    - new Vector2(38, 45 + 160 * geyserTransition.Position);
                // The stretched strip has height 160 times the position, with its bottom 6 px
                // below the geyser point, so at 0.5 it spans 80 px and joins base and tip.
                Rectangle middleRect = new Rectangle(
                    (int) (activeGeyser.X + Game.CameraOffset.X - 0.5f * 28),
                    (int) (activeGeyser.Y + Game.CameraOffset.Y
                        - (-6 + 160 * geyserTransition.Position)),
                    34,
                    (int) (160 * geyserTransition.Position));

                // Drawn base, then tip, then middle strip, all untinted.
                Game.SpriteBatch.Draw(geyserSpout, bottomPosition, geyserSources[0],
                    Color.White);

                Game.SpriteBatch.Draw(geyserSpout, topPosition, geyserSources[1],
                    Color.White);

                Game.SpriteBatch.Draw(geyserSpout, middleRect, geyserSources[2],
                    Color.White);
            }

            // draw the roots that need to be collected
            foreach (Root root in roots) {
                // Uncollected roots come from the level data and are drawn as filled holders at
                // the cell of each root.
                Rectangle rect = new Rectangle(
                    (int) root.Position.X - TileWidth / 2 
                        + (int) Game.CameraOffset.X,
                    (int) root.Position.Y - TileHeight / 2 
                        + (int) Game.CameraOffset.Y,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(rootTexture, rect, drawColor);
            }

            // animate the roots that have been collected
            foreach (CollectedItem item in rootFades) {
                // Each collected-root effect advances here, so it rises 100 px and fades only
                // while drawn.
                item.Update(gameTime);
                Rectangle rect = new Rectangle(
                    (int) item.Position.X - TileWidth / 2
                        + (int) Game.CameraOffset.X,
                    (int) item.Position.Y - TileHeight / 2
                        + (int) Game.CameraOffset.Y,
                    TileWidth, TileHeight);
                // The effect's alpha falls from 1 to 0 as it rises, ignoring the game alpha.
                Game.SpriteBatch.Draw(rootCollectedTexture, rect,
                    new Color(Color.White, item.Alpha));
            }

            // remove the dead roots
            foreach (CollectedItem dead in rootFadesDead) {
                // Removal happens after the loop above, so a Completed raised while rootFades is
                // being enumerated only queues the item and does not change the list mid-loop.
                rootFades.Remove(dead);
            }
            // Cleared so the same item is not removed twice on later frames.
            rootFadesDead.Clear();

            // draw the statue for the ability at the end of the level
            if (statuePosition.HasValue) {
                // determine effects
                SpriteEffects effects = SpriteEffects.None;
                // A flipped statue is mirrored horizontally; the icon offsets below change to
                // match.
                if (level.FlipStatue) {
                    effects = SpriteEffects.FlipHorizontally;
                }

                // The statue image is 128x128, anchored half a tile up and left of its stored
                // position.
                Rectangle rect = new Rectangle(
                    (int) statuePosition.Value.X - TileWidth / 2
                        + (int) Game.CameraOffset.X,
                    (int) statuePosition.Value.Y - TileHeight / 2
                        + (int) Game.CameraOffset.Y, 128, 128);
                Game.SpriteBatch.Draw(statueTexture, rect, null,
                    Color.White, 0f, Vector2.Zero, effects, 0);

                // The resting icon shows only while no fade is running; abilityRectangle is null
                // when the ability was already owned at load.
                if (null != abilityRectangle && null == abilityFade) {
                    // increase offset by 15 px more
                    int x = (int) statuePosition.Value.X - TileWidth / 2
                        + (int) Game.CameraOffset.X + 15;
                    int y = (int) statuePosition.Value.Y - TileHeight / 2
                        + (int) Game.CameraOffset.Y + 15;

                    // For a flipped statue the icon moves one full tile right; with the statue at
                    // X 500 and no camera offset it sits at 547 instead of 483.
                    if (level.FlipStatue) {
                        x = (int) statuePosition.Value.X + TileWidth / 2
                            + (int) Game.CameraOffset.X + 15;
                    }

                    // The 128x128 icon region is scaled down to 45x45.
                    Rectangle ability = new Rectangle(x, y, 45, 45);
                    Game.SpriteBatch.Draw(abilities, ability,
                        abilityRectangle, Color.White);
                }

                // The fade starts from the statue location and drifts up 100 px while its alpha
                // falls.
                if (null != abilityFade) {
                    // increase offset by 15 px more
                    int x = (int) abilityFade.Position.X - TileWidth / 2
                        + (int) Game.CameraOffset.X + 15;
                    int y = (int) abilityFade.Position.Y - TileHeight / 2
                        + (int) Game.CameraOffset.Y + 15;
                    if (level.FlipStatue) {
                        x = (int) abilityFade.Position.X + TileWidth / 2
                            + (int) Game.CameraOffset.X + 15;
                    }

                    Rectangle ability = new Rectangle(x, y, 45, 45);
                    // abilityFade exists only once this level's statue is taken, which needs the
                    // ability unowned at load, so CheckIfAbilityAcquired has set abilityRectangle.
                    Game.SpriteBatch.Draw(abilities, ability, abilityRectangle.Value,
                        new Color(Color.White, abilityFade.Alpha));
                    // Updated after drawing, so the first frame shows the starting position and
                    // full alpha.
                    abilityFade.Update(gameTime);
                }
            }

            // draw the core
            if (coreRectangle.HasValue) {
                // The lit texture replaces the unlit one while coreLit is true; the hit rectangle
                // does not change.
                Texture2D core = clawTexture;
                if (coreLit) {
                    core = glowCore;
                }
                // One pixel higher than the other entities on the same grid.
                Rectangle rect = new Rectangle(
                    (int) corePosition.Value.X - TileWidth / 2 
                        + (int) Game.CameraOffset.X,
                    (int) corePosition.Value.Y - TileHeight / 2 
                        + (int) Game.CameraOffset.Y - 1,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(core, rect, drawColor);
            }

            // draw the mushrooms
            foreach (Vector2 mushroom in mushroomPositions) {
                Rectangle rect = new Rectangle(
                    (int) mushroom.X - TileWidth / 2 
                        + (int) Game.CameraOffset.X,
                    (int) mushroom.Y - TileHeight / 2 
                        + (int) Game.CameraOffset.Y,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(mushroomTexture, rect, drawColor);
            }

            // draw the topines
            if (player.IsOverTopine) {
                // The clip is chosen each frame from whether the player is over a topine; all
                // topines share this one player, so they animate together.
                topinePlayer.SetAnimationClipIndexCold(1, true, true);
            } else {
                topinePlayer.SetAnimationClipIndexCold(0, true, true);
            }
            // Advanced once per frame before the loop, so every topine draws the same source
            // rectangle.
            topinePlayer.Update(gameTime);

            // Each topine uses the current frame of the shared animation, not the whole texture.
            foreach (Vector2 topine in topinePositions) {
                Rectangle rect = new Rectangle(
                    (int) topine.X - TileWidth / 2 
                        + (int) Game.CameraOffset.X,
                    (int) topine.Y - TileHeight / 2 
                        + (int) Game.CameraOffset.Y,
                    TileWidth, TileHeight);
                Game.SpriteBatch.Draw(topineTexture, rect,
                    topinePlayer.CurrentSourceRectangle, drawColor);
            }

            // draw the root count display
            rootDisplay.Update(gameTime);
            // Uses elapsed game time, so the 2 s hold is measured in game time between draws.
            displayCountdown.Update(gameTime.ElapsedGameTime);

            // The panel's alpha follows the root display transition; at a position of 0.5 the icon
            // and count get half the game alpha and the backing 0.375 of it.
            Color color = new Color(Color.White, Game.Alpha * rootDisplay.Position);
            Color grey = new Color(Color.White, Game.Alpha * rootDisplay.Position * 0.75f);
            // Screen coordinates with no camera offset, so the panel stays fixed on screen; the
            // black tile is stretched to 150x100 behind the root icon and count.
            Game.SpriteBatch.Draw(tileTexture, new Rectangle(128, 72, 150, 100),
                srcRects[BlackTile], grey);
            Game.SpriteBatch.Draw(rootCollectedTexture, new Vector2(138, 89), color);
            Game.SpriteBatch.DrawString(rootFont, player.RootCount.ToString(),
                new Vector2(221, 99), color);

            // draw big mushroom display
            if (bigMushroom.HasValue)
            {
                // Drawn at its stored position plus the camera offset, without the half-tile shift
                // the other entities get.
                Game.SpriteBatch.Draw(bigMushroomTexture, 
                    bigMushroom.Value + Game.CameraOffset, Color.White);
            }

            // Credits text is drawn only when the loaded level's name matches exactly.
            if (level.Name == "CreditScreen")
            {
                DrawCredits();
            }
        }

        /// <summary>
        /// Allows the game component to update itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void Update(GameTime gameTime) {
            // The fading-tile transition is advanced here, unlike the other transitions, which
            // advance in Draw.
            base.Update(gameTime);

            // Plays the sound only on the frame coreLit changes from false to true.
            if (!coreLitPrevious && coreLit) {
                coreBumpSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
            }
            // Stored every frame, so lighting the core again after it was unlit plays the sound
            // again.
            coreLitPrevious = coreLit;

            // update any movements on tiles
            if (fadingTilesTransition.Mode != TransitionManager.TransitionMode.Entering
                && fadingTilesTransition.Mode != TransitionManager.TransitionMode.Off) {
                // Skips the Entering and Off modes; a stormpod jumps the transition to entered and
                // starts its exit, so this advances that fade until it reaches Off.
                fadingTilesTransition.Update(gameTime);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each pickup adds its own rising effect at the pickup position and brings the root count
        /// panel in, even if it is already showing.
        /// </summary>
        private void Player_RootCollected(object sender, RootCollectedEventArgs e) {
            // create a new collectible effect and inform the player the root was found
            CollectedItem item = new CollectedItem(e.Position);
            // The handler only queues the finished effect; Draw removes it after its loop.
            item.Completed += new EventHandler(Root_Completed);
            rootFades.Add(item);
            rootDisplay.Enter();
        }

        /// <summary>
        /// Starts the 2 s hold only when the panel finishes entering; finishing the exit starts
        /// nothing.
        /// </summary>
        private void RootDisplay_TransitionComplete(object sender, 
            TransitionEventArgs e) {
            if (e.Mode == TransitionManager.TransitionMode.Normal) {
                displayCountdown.Go();
            }
        }

        /// <summary>
        /// The timeout sends the panel out, which leaves it hidden until the next pickup.
        /// </summary>
        private void DisplayCountdown_TimeOut(object sender, EventArgs e) {
            rootDisplay.Exit();
        }

        /// <summary>
        /// Clearing abilityRectangle as well keeps the resting icon from coming back once the fade
        /// ends, since Draw shows it whenever the rectangle is set and no fade exists.
        /// </summary>
        private void AbilityFade_Completed(object sender, EventArgs e) {
            abilityFade = null;
            abilityRectangle = null;
        }

        /// <summary>
        /// Adds the finished effect to the removal queue that Draw empties after its loop over
        /// rootFades.
        /// </summary>
        private void Root_Completed(object sender, EventArgs e) {
            rootFadesDead.Add(sender as CollectedItem);
        }

        /// <summary>
        /// Grants the level's ability to the player and starts the icon's rise-and-fade from the
        /// statue; throws if the player service is missing.
        /// </summary>
        private void Player_AbilityCollected(object sender, EventArgs e) {
            // acquire the ability through the player service
            IPlayerService player = Game.Services.GetService(
                typeof(IPlayerService)) as IPlayerService;
            if (null == player) {
                throw new InvalidProgramException("IPlayerService not initialized");
            }
            // Sets the ability's bits in the player's flags without clearing any the player
            // already has.
            player.Abilities |= level.AbilityFound;

            // clear the ability from the statue
            abilityFade = new CollectedItem(new Vector2((int) level.StatueLocation.X,
                (int) level.StatueLocation.Y));
            // On completion the fade and the icon rectangle are both reset, ending the statue icon
            // for this level.
            abilityFade.Completed += new EventHandler(AbilityFade_Completed);
        }

        /// <summary>
        /// Breaks every breakable tile within range of the blast: a level 1 stormpod reaches 115 px
        /// and any other level 140 px.
        /// </summary>
        public void Player_StormpodDetonated(object sender, StormpodEventArgs e) {
            // check for tiles in range
            float range = 115;
            if (e.Level != 1) {
                range = 140;
            }

            foreach (Vector2 tile in breakTilePositions) {
                // Measured from a point 20 px above the detonation; a tile at (192, 128) and a
                // blast at (192, 258) are 110 px apart, so a level 1 stormpod breaks it.
                float distance = ((e.Position - (Vector2.UnitY * 20)) - tile).Length();
                // Strictly less than, so a tile exactly at the range is kept.
                if (distance < range) {
                    fadingTiles.Add(tile);
                }
            }

            // Removed in a second loop because the list cannot change while the loop above
            // enumerates it.
            foreach (Vector2 tile in fadingTiles) {
                breakTilePositions.Remove(tile);
            }

            // Jumps to fully entered and then exits, so the broken tiles start at full alpha and
            // fade over the 0.25 s exit duration.
            fadingTilesTransition.EnterImmediate(false);
            fadingTilesTransition.Exit();
        }

        /// <summary>
        /// Reaching Off ends the fade: the broken tiles are dropped from drawing and the world gets
        /// the remaining breakable positions as its new collision set.
        /// </summary>
        private void FadingTileTransition_TransitionComplete(object sender,
            TransitionEventArgs e) {

            // Other completion modes are ignored, so collision changes only after the fade has
            // fully finished.
            if (e.Mode == TransitionManager.TransitionMode.Off) {
                // Cleared only here, so tiles from several stormpods during one fade all disappear
                // together.
                fadingTiles.Clear();

                // reset collision data
                Game.World.PlaceBreakableTiles(breakTilePositions.ToArray());
            }
        }

        /// <summary>
        /// Starts the spout at the jump position; a jump while a spout is already active moves it
        /// and restarts the rise.
        /// </summary>
        public void Player_GeyserJumped(object sender, GeyserEventArgs e) {
            // fire off geyser jump code
            activeGeyser = e.Position;
            geyserIsActive = true;
            // The completion handler below turns the rise into a fall and then hides the spout.
            geyserTransition.Enter();
        }

        /// <summary>
        /// A finished rise (Normal) starts the fall and a finished fall (Off) ends the spout; other
        /// modes are ignored.
        /// </summary>
        public void GeyserTransition_TransitionComplete(object sender,
            TransitionEventArgs e) {

            // only the first two need handling
            if (e.Mode == TransitionManager.TransitionMode.Normal) {
                geyserTransition.Exit();
            }
            if (e.Mode == TransitionManager.TransitionMode.Off) {
                geyserIsActive = false;
            }
        }

        #endregion

        /// <summary>
        /// One drawable cell: a type indexing srcRects, a top-left world position and an alpha from
        /// 0 to 255 that Draw multiplies by the game alpha.
        /// </summary>
        private class Tile {
            public int TileType { get; set; }
            public Vector2 Position { get; set; }
            public byte Alpha { get; set; }

            /// <summary>
            /// Defaults to an opaque first background tile at the origin; LoadLevel overrides
            /// position and type for every tile it adds.
            /// </summary>
            public Tile() {
                TileType = LevelComponent.BackgroundTile1;
                Position = Vector2.Zero;
                Alpha = 255;
            }
        }

        /// <summary>
        /// A short pickup effect: its position moves 100 px up from the start while its alpha falls
        /// from 1 to 0 as its transition advances.
        /// </summary>
        private class CollectedItem {

            #region Private members and events

            /// <summary>
            /// Start and end are fixed at construction; only the transition position changes.
            /// </summary>
            private Vector2 startPosition;
            private Vector2 endPosition;
            private TransitionManager transition;

            /// <summary>
            /// Linear interpolation, so at a transition position of 0.5 the item is 50 px above its
            /// start.
            /// </summary>
            public Vector2 Position {
                get {
                    return Vector2.Lerp(startPosition, endPosition, transition.Position);
                }
            }

            /// <summary>
            /// Inverse of the transition position, used directly as the draw alpha.
            /// </summary>
            public float Alpha {
                get {
                    return 1.0f - transition.Position;
                }
            }

            /// <summary>
            /// Raised once the transition reports completion; the component uses it to retire root
            /// effects and the ability fade.
            /// </summary>
            public event EventHandler Completed;

            public void Update(GameTime gameTime) {
                transition.Update(gameTime);
            }

            /// <summary>
            /// The end point is the start moved 100 px up; the transition's enter duration of 1.2 s
            /// sets how long the effect lasts.
            /// </summary>
            public CollectedItem(Vector2 initialPosition) 
                : base() {
                startPosition = initialPosition;
                endPosition = startPosition;
                // Lower Y is higher on screen, so the effect rises.
                endPosition.Y -= 100;

                // Each item owns its transition, so effects started at different times advance
                // independently.
                transition = new TransitionManager();
                transition.EnterDuration = TimeSpan.FromSeconds(1.2);
                transition.TransitionComplete += Transition_TransitionComplete;
            }

            /// <summary>
            /// Forwards any completion of the item's transition, whatever its mode, as Completed
            /// with the item as sender.
            /// </summary>
            private void Transition_TransitionComplete(object sender,
                TransitionEventArgs e) {
                if (null != Completed) {
                    Completed(this, EventArgs.Empty);
                }
            }

            #endregion
        }
    }
}
