using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using OpacsData;
using PeltaTro.Components;
using PeltaTro.Elements;
using PeltaTro.Screens;
using PeltaTro.Utilities;
using PeltaTro.Storage;
using OpacsPhysics;

namespace PeltaTro
{
    public class OpacsGame : Game
    {
        public static readonly int OpacMusic1 = 0;
        public static readonly int OpacMusic2 = 1;
        public static readonly int OpacMusic3 = 2;
        public static readonly int OpacMusic4 = 3;
        public static readonly int OpacMusic5 = 4;
        public static readonly int OpacMusic6 = 5;
        public static readonly int OpacMusic7 = 6;

        public static Random random = new Random();

        private const string SettingsFile = "Settings.xml";

        private TransitionManager transition = new TransitionManager();

        public static GamerServicesComponent GamerServices { get; private set; }
        
        #region Fields

        private GraphicsDeviceManager graphics;

        private PlayerComponent player;
        private LevelComponent level;
        private DoorsComponent doors;
        private InputComponent input;
        private PurchaserComponent purchaser;

		private World world;

        private SpriteBatch spriteBatch;

        private Rectangle screenRectangle;

        private Vector2 cameraOffset;

        private string currentLevel;

        private bool playerDead;

        private Texture2D black;
        private Texture2D title;
        private Texture2D coreGlow;
        private Texture2D pressX;

        private SpriteFont loreFont;

        private Screen auxilliaryScreen;
        private PauseScreen pauseScreen;
        private LoreScreen loreScreen;
        private MessageBoxScreen quitGameMessageScreen;
        private MessageBoxScreen exitGameMessageScreen;
        private MessageBoxScreen unworthyMessageScreen;

        private Song[] Songs;
        private int currentSongId = -1;

        private SoundEffect coreSound;
        private SoundEffect exitDoorSound;
        private SoundEffect playerDeath;

        private int spawnIndex;
        
        private bool inhibitDoorEntry;

        private int textIndex;
        private string[] deathLore = new string[]
        {
            "Patience and focus will guide your\npath to the surface.",
            "Missteps are part of the journey for\nall of us.\nRemain strong.",
            "Learn from your mistakes, or else your\nmistakes will overwhelm you.",

            "The way to the top will wear\non you, clearly.",
            "We are only mildly entertained\nby your failures.",
            "Your clumsiness is hard to match.",

            "Ineptitude is your forte, Opac.",
            "Pitiful. Just pitiful.",
            "You are a true bounty of inelegance",
            "Your unwieldliness is matched only\nby your lack of grace"
        };

        private bool flagEndGame;

        private bool timeoutFailure;

        // For rumbling the camera
        private Countdown rumbleTimer = new Countdown(TimeSpan.FromSeconds(1.0f));

        // Overfloaty stuff
        private Vector2 overfloatOffset = Vector2.Zero;
        private Vector2 targetOverfloatOffset = Vector2.Zero;
        private float overfloaterSpeed = 12.5f;

        // For time track!
        private TimeSpan gameElapse = TimeSpan.Zero;
        private Countdown levelTimePressure = new Countdown(TimeSpan.Zero);

        private GamerPresenceMode prevMode;
        private int? prevVal = 0;
        #endregion

        #region Properties
        public SpriteBatch SpriteBatch
        {
            get { return spriteBatch; }
        }

        public Rectangle ScreenRectangle
        {
            get { return screenRectangle; }
        }

        public Vector2 CameraOffset
        {
            get { return cameraOffset + overfloatOffset; }
        }

        public float Alpha
        {
            get { return transition.Position; }
        }

        public bool IsPaused
        {
            get { return pauseScreen != null; }
        }

        public bool LoreActive
        {
            get { return loreScreen != null; }
        }

        public TimeSpan GameTimeElapsed
        {
            get { return gameElapse; }
        }

		public World World
		{
			get { return world; }
		}

        public GameSettings GameSettings { get; set; }
        #endregion

        #region Initialization
        public OpacsGame()
        {
            graphics = new GraphicsDeviceManager(this);

			input = new InputComponent(this);
            player = new PlayerComponent(this);
            level = new LevelComponent(this);
            doors = new DoorsComponent(this);
            purchaser = new PurchaserComponent(this);

            world = new World();

            graphics.PreferredBackBufferHeight = 720;
            graphics.PreferredBackBufferWidth = 1280;

            level.DrawOrder = 1;
            doors.DrawOrder = 2;
            player.DrawOrder = 3;

            player.PlayerEntity = world.Player;

			Components.Add(input);
            Components.Add(player);
            Components.Add(level);
            Components.Add(doors);
            Components.Add(purchaser);

            Guide.SimulateTrialMode = true;

            Services.AddService(typeof(IPlayerService), player);
			Services.AddService(typeof(IInputService), input);

            player.LevelExited += new EventHandler<LevelExitArgs>(Player_LevelExited);
            level.LevelLoaded += new EventHandler(Level_LevelLoaded);

            Content.RootDirectory = "Content";

            transition = new TransitionManager();
            transition.EnterDuration = TimeSpan.FromSeconds(0.5);
            transition.ExitDuration = TimeSpan.FromSeconds(0.5);
            transition.ExitImmediate(false);

            MediaPlayer.IsRepeating = true;

            SetPresenceInfo(GamerPresenceMode.AtMenu, null);

            GameSettings = new GameSettings();
            GameSettings.HasBeaten = false;
            GameSettings.MusicVolume = 1f;
            GameSettings.SoundEffectVolume = 1f;
        }

        /// <summary>
        /// Volume is applied even when the same song is requested, so a change in the options takes
        /// effect without restarting the song.
        /// </summary>
        public void PlaySong(int musicId)
        {
            MediaPlayer.Volume = this.GameSettings.MusicVolume;

            if (currentSongId == musicId)
            {
                return;
            }
            MediaPlayer.Stop();
            MediaPlayer.Play(Songs[musicId]);

            currentSongId = musicId;
        }

        #endregion

        #region Service methods
        /// <summary>
        /// spawnPointId is not used; the player always starts at spawn point 0.
        /// </summary>
        private void GoLevel(int spawnPointId)
        {
            level.LoadLevel(currentLevel);
            world.SpawnPlayer(level.SpawnPoints[0].Location);
        }

        /// <summary>
        /// Centres the player, then clamps to the level edges. Levels narrower or shorter than the
        /// screen are centred instead. For example, with a 1280 viewport and a 1000 wide level, X
        /// is (1280 - 1000) / 2 = 140. The half-tile terms compensate for where the player's
        /// position sits within its tile.
        /// </summary>
        public void UpdateCamera()
        {
            Viewport viewport = GraphicsDevice.Viewport;
            cameraOffset = new Vector2(viewport.Width / 2 - world.Player.Position.X - LevelComponent.TileWidth / 2,
                                       viewport.Height / 2 - world.Player.Position.Y + LevelComponent.TileWidth / 2);

            if (level.TotalWidth < viewport.Width)
            {
                cameraOffset.X = (viewport.Width - level.TotalWidth) / 2f;
            }
            else
            {
                if (world.Player.Position.X < viewport.Width / 2)
                {
                    cameraOffset.X = -LevelComponent.TileWidth / 2;
                }
                if (world.Player.Position.X > level.TotalWidth - viewport.Width / 2 - LevelComponent.TileWidth)
                {
                    cameraOffset.X = -level.TotalWidth + viewport.Width
                        + LevelComponent.TileWidth / 2;
                }
            }

            if (level.TotalHeight < viewport.Height)
            {
                cameraOffset.Y = (viewport.Height - level.TotalHeight + LevelComponent.TileHeight) / 2f;
            }
            else
            {
                if (world.Player.Position.Y < viewport.Height / 2)
                {
                    cameraOffset.Y = LevelComponent.TileHeight / 2;
                }
                if (world.Player.Position.Y > level.TotalHeight - viewport.Height / 2)
                {
                    cameraOffset.Y = -level.TotalHeight + viewport.Height
                        + LevelComponent.TileHeight / 2;
                }
            }
        }

        /// <summary>
        /// Eases the extra look-offset toward the right stick direction, scaled to 320 or 640
        /// pixels, by 12.5 per frame on each axis. It snaps when within one step so it does not
        /// jitter around the target. Without the ability the offset stays wherever it was.
        /// </summary>
        private void UpdateOverfloater()
        {
            if ((player.Abilities & Ability.Overfloat) == 0)
            {
                return;
            }
            var scale = 320f;
            if ((player.Abilities & Ability.OverfloatScale) != 0)
            {
                scale = 640f;
            }
            targetOverfloatOffset = input.RightThumbstick;
            if (targetOverfloatOffset != Vector2.Zero)
            {
                targetOverfloatOffset.Normalize();
                targetOverfloatOffset *= scale;
            }
            if (overfloatOffset != targetOverfloatOffset)
            {
                if (overfloatOffset.X < targetOverfloatOffset.X)
                {
                    overfloatOffset.X += overfloaterSpeed;
                }
                else if (overfloatOffset.X > targetOverfloatOffset.X)
                {
                    overfloatOffset.X -= overfloaterSpeed;
                }
                if (Math.Abs(overfloatOffset.X - targetOverfloatOffset.X) < overfloaterSpeed)
                {
                    overfloatOffset.X = targetOverfloatOffset.X;
                }
                if (overfloatOffset.Y < targetOverfloatOffset.Y)
                {
                    overfloatOffset.Y += overfloaterSpeed;
                }
                else if (overfloatOffset.Y > targetOverfloatOffset.Y)
                {
                    overfloatOffset.Y -= overfloaterSpeed;
                }
                if (Math.Abs(overfloatOffset.Y - targetOverfloatOffset.Y) < overfloaterSpeed)
                {
                    overfloatOffset.Y = targetOverfloatOffset.Y;
                }
            }
        }

        private void EnterDoor(Door door)
        {
            PlayDoorSound();
            switch (door.Type)
            {
                case DoorType.QuitGameDoor:
                    this.quitGameMessageScreen = new MessageBoxScreen(MessageBoxType.YesNo);
                    this.quitGameMessageScreen.Text = "Are you sure you want to exit\nto the dashboard?";
                    this.quitGameMessageScreen.Initialize(this);
                    this.quitGameMessageScreen.MessageBoxAnswered += this.ExitMessage_Exit;
                    break;
                case DoorType.PurchaseDoor:
                    this.purchaser.Purchase();
                    break;
                case DoorType.OptionsDoor:
                    this.auxilliaryScreen = new OptionsScreen();
                    this.auxilliaryScreen.ScreenDied += AuxilliaryScreen_ScreenDied;
                    this.auxilliaryScreen.Initialize(this);
                    break;
                case DoorType.StartGameDoor:
                    this.transition.Exit();
                    spawnIndex = 0;
                    currentLevel = "Zone1Corridor";
                    player.TimePlayed = TimeSpan.Zero;
                    this.transition.Exit();
                    break;
                case DoorType.CreditsDoor:
                    auxilliaryScreen = new CreditsScreen();
                    auxilliaryScreen.ScreenDied += AuxilliaryScreen_ScreenDied;
                    auxilliaryScreen.Initialize(this);
                    break;
                case DoorType.ExtrasDoor:
                    if (GameSettings.HasBeaten)
                    {
                        auxilliaryScreen = new ExtrasScreen();
                        auxilliaryScreen.ScreenDied += AuxilliaryScreen_ScreenDied;
                        auxilliaryScreen.Initialize(this);
                    }
                    else
                    {
                        unworthyMessageScreen = new MessageBoxScreen(MessageBoxType.Acknowledge);
                        unworthyMessageScreen.Text = "You have not proven yourself yet";
                        unworthyMessageScreen.Initialize(this);
                        unworthyMessageScreen.MessageBoxAnswered += this.ExitMessage_Exit;
                    }
                    break;
                case DoorType.LoadGameDoor:
                    break;
            }
        }

        public void PlayDoorSound()
        {
            exitDoorSound.Play(this.GameSettings.SoundEffectVolume, 0f, 0f);
        }

        /// <summary>
        /// The hub is never stored as the respawn level, so a later death returns to the last real
        /// level whose lore was shown. That includes death lore, since the respawn level then stays
        /// the same. timeoutFailure is consumed once, here.
        /// </summary>
        public void TriggerLore(string lore, bool playSound, bool death)
        {
            if (playSound)
            {
                coreSound.Play(this.GameSettings.SoundEffectVolume * .25f, 0f, 0f);
            }

            if (currentLevel != "Zone0Level0")
            {
                player.RespawnLevel = currentLevel;
            }

            loreScreen = new LoreScreen();
            loreScreen.IsDeathLore = death;
            loreScreen.IsTimeout = timeoutFailure;
            loreScreen.LoreText = lore;
            loreScreen.LoreSymbol = level.Level.LoreSymbol;
            loreScreen.Initialize(this);
            loreScreen.ScreenDied += LoreScreen_ScreenDied;

            timeoutFailure = false;
        }

        /// <summary>
        /// Each rumble frame shifts the camera by 4 to 7 pixels in a random direction per axis.
        /// UpdateCamera resets the offset every frame, so the shake never accumulates.
        /// </summary>
        private void ApplyRumble()
        {
            int shakeX = random.Next(4, 8);
            int shakeY = random.Next(4, 8);
            int signX = random.Next(2);
            int signY = random.Next(2);
            cameraOffset.X += (signX == 1 ? shakeX : -shakeX);
            cameraOffset.Y += (signY == 1 ? shakeY : -shakeY);
        }

        public void EndGame()
        {
            flagEndGame = true;
        }

        public void EndConfirmed()
        {
            player.Reset();
            QuestLogic.Reset();

            currentLevel = "Zone0Level0";
            transition.Exit();
        }

        private void CheckQuestLogic()
        {
            if (currentLevel == "Zone2Level3" && QuestLogic.IsBigMushroomFound == false)
            {
                QuestLogic.ProcessMushroomLevel(player);
            }
        }

        private void SetPresenceInfo(GamerPresenceMode mode, int? value)
        {
            var playerIndex = input.ActivePlayerIndex;
            if (playerIndex.HasValue)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[playerIndex.Value];
                if (gamer != null)
                {
                    gamer.Presence.PresenceMode = mode;
                    if (value.HasValue) gamer.Presence.PresenceValue = value.Value;
                }
            }
        }
        #endregion

        #region XNA methods
        protected override void Initialize()
        {
            base.Initialize();

            GamerServices = new GamerServicesComponent(this);
            Components.Add(GamerServices);
            GamerServices.Initialize();
            SettingsStorage.Initialize();

            player.StormpodDetonated += new EventHandler<StormpodEventArgs>(Player_StormpodDetonated);

			player.Abilities = Ability.None;
            player.Enabled = false;

            screenRectangle = new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);

            input.XPressed += new EventHandler(Input_XPressed);
            input.StartPressed += new EventHandler(Input_StartPressed);
            input.YPressed += new EventHandler(Input_YPressed);
            input.APressed += new EventHandler(Input_APressed);

            this.auxilliaryScreen = new SplashScreen();
            this.auxilliaryScreen.Initialize(this);
            auxilliaryScreen.ScreenDied += AuxilliaryScreen_ScreenDied;

            doors.Visible = false;
            doors.Enabled = false;

            QuestLogic.Reset();

            transition.TransitionComplete += new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);
        }

        private void LoreScreen_ScreenDied(object sender, EventArgs e)
        {
            loreScreen.Dispose();
            loreScreen = null;
        }

        /// <summary>
        /// The first X after returning to the hub only clears inhibitDoorEntry, so a press used for
        /// something else is not read as entering a door. Cores are still checked on that same
        /// press.
        /// </summary>
        private void Input_XPressed(object sender, EventArgs e)
        {
            if (!inhibitDoorEntry)
            {
                if (currentLevel == "Zone0Level0" && doors.IntersectedDoor != null && auxilliaryScreen == null
                    && quitGameMessageScreen == null && unworthyMessageScreen == null)
                {
                    EnterDoor(doors.IntersectedDoor);
                }
            }
            else
            {
                inhibitDoorEntry = false;
            }

            if (!IsPaused && !LoreActive)
            {
                if(level.CoreRectangle != null)
                {
                    if (player.PlayerEntity.BoundingRectangle.ToRectangle().Intersects(level.CoreRectangle.Value))
                    {
                        TriggerLore(level.Level.LoreData, true, false);
                    }
                }
            }
        }

        /// <summary>
        /// The splash screen dying starts the hub. Other screens only clear themselves, except the
        /// end sequence, which reloads while on "CreditScreen". The handler is removed before the
        /// field is nulled so a screen cannot fire it twice.
        /// </summary>
        private void AuxilliaryScreen_ScreenDied(object sender, EventArgs e)
        {
            if (sender is SplashScreen)
            {
                GameSettings = SettingsStorage.LoadSettings(SettingsFile);
                player.Enabled = true;
                PlaySong(OpacMusic1);
                currentLevel = "Zone0Level0";
                doors.Enabled = true;
                doors.Visible = true;
                GoLevel(0);
            }
            if (currentLevel == "CreditScreen")
            {
                GoLevel(0);
            }
            if (sender is OptionsScreen)
            {
                SettingsStorage.SaveSettings(GameSettings, SettingsFile);
            }
            if (sender is EndOfTrialScreen)
            {
                Exit();
            }
            this.auxilliaryScreen.ScreenDied -= AuxilliaryScreen_ScreenDied;
            this.auxilliaryScreen = null;
        }

        /// <summary>
        /// Only one box is expected at a time; the first non-null field decides which question was
        /// answered. Exit from the pause menu returns to the hub; the hub quit door leaves the
        /// game.
        /// </summary>
        private void ExitMessage_Exit(object sender, MessageBoxEventArgs e)
        {
            if (exitGameMessageScreen != null)
            {
                if (e.Result == PeltaTro.Screens.MessageBoxEventArgs.Yes) // Yes
                {
                    EndConfirmed();
                }
                exitGameMessageScreen = null;
            }
            else if (quitGameMessageScreen != null)
            {
                if (e.Result == PeltaTro.Screens.MessageBoxEventArgs.Yes && Guide.IsTrialMode)
                {
                    auxilliaryScreen = new EndOfTrialScreen();
                    auxilliaryScreen.ScreenDied += AuxilliaryScreen_ScreenDied;
                    auxilliaryScreen.Initialize(this);
                }
                else if (e.Result == PeltaTro.Screens.MessageBoxEventArgs.Yes) // Yes
                {
                    Exit();
                }
                quitGameMessageScreen = null;
            }
            else if (this.unworthyMessageScreen != null)
            {
                this.unworthyMessageScreen = null;
            }
        }

        private void Transition_TransitionComplete(object sender, TransitionEventArgs e)
        {
            if (e.Mode == TransitionManager.TransitionMode.Exit)
            {
                if (currentLevel != "Zone0Level0")
                {
                    this.doors.Visible = false;
                    this.doors.Enabled = false;
                }
                else
                {
                    this.doors.Visible = true;
                    this.doors.Enabled = true;
                }
                level.LoadLevel(currentLevel);
            }
        }

        private void Player_StormpodDetonated(object sender, StormpodEventArgs e)
        {
            world.DetonateStormpod(e.Position, e.Level);
            rumbleTimer.Go();
        }

        private void Input_APressed(object sender, EventArgs e)
        {
            if (currentLevel == "Zone3Level6" && !QuestLogic.HasSpelledYalta
                && input.GetLastFiveCode() == "YALTA")
            {
                QuestLogic.ProcessYaltaLevel(player);
            }
        }

        private void Input_YPressed(object sender, EventArgs e)
        {
            if (currentLevel == "Zone3Level9" && !QuestLogic.HasMassagedVos)
            {
                QuestLogic.ProcessMassageLevel(player);
            }
        }

        /// <summary>
        /// Pausing is refused in the hub, in the credits and during lore. The current presence is
        /// saved so PauseScreen_ScreenDied can restore it.
        /// </summary>
        private void Input_StartPressed(object sender, EventArgs e)
        {
            if (!IsPaused && loreScreen == null && currentLevel != "Zone0Level0"
                && currentLevel != "CreditScreen")
            {
                pauseScreen = new PauseScreen();
                pauseScreen.Initialize(this);
                pauseScreen.ScreenDied += PauseScreen_ScreenDied;
                var playerIndex = input.ActivePlayerIndex;
                if (playerIndex.HasValue)
                {
                    SignedInGamer gamer = Gamer.SignedInGamers[playerIndex.Value];
                    if (gamer != null)
                    {
                        prevMode = gamer.Presence.PresenceMode;
                        prevVal = gamer.Presence.PresenceValue;
                        gamer.Presence.PresenceMode = GamerPresenceMode.Paused;
                    }
                }
            }
        }

        /// <summary>
        /// EndGame only raises a flag from inside the pause menu. The confirmation box is opened
        /// here, after the pause screen is gone, so the two never show at once.
        /// </summary>
        private void PauseScreen_ScreenDied(object sender, EventArgs e)
        {
            pauseScreen.Dispose();
            pauseScreen = null;

            SetPresenceInfo(prevMode, prevVal);

            if (flagEndGame)
            {
                exitGameMessageScreen = new MessageBoxScreen(MessageBoxType.YesNo);
                exitGameMessageScreen.Text = "Are you sure you want to exit the\ngame? Any unsaved progress\nwill be lost";
                exitGameMessageScreen.Initialize(this);
                exitGameMessageScreen.MessageBoxAnswered += this.ExitMessage_Exit;
                flagEndGame = false;
            }
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            loreFont = Content.Load<SpriteFont>("Fonts/LoreFont");

            black = Content.Load<Texture2D>("Textures/Black");
            title = Content.Load<Texture2D>("Textures/Title");
            coreGlow = Content.Load<Texture2D>("Textures/CoreGlow");
            pressX = Content.Load<Texture2D>("Textures/PressXCore");

            Songs = new Song[7];
            Songs[OpacMusic1] = Content.Load<Song>("Audio/OJTitle 1");
            Songs[OpacMusic2] = Content.Load<Song>("Audio/OJItemRoom 1");
            Songs[OpacMusic3] = Content.Load<Song>("Audio/OJZone1");
            Songs[OpacMusic4] = Content.Load<Song>("Audio/OJZone2");
            Songs[OpacMusic5] = Content.Load<Song>("Audio/OJZone3");
            Songs[OpacMusic6] = Content.Load<Song>("Audio/OJZone4");
            Songs[OpacMusic7] = Content.Load<Song>("Audio/OJEndCreditScreen");

            coreSound = Content.Load<SoundEffect>("Audio/QuanCore");
            exitDoorSound = Content.Load<SoundEffect>("Audio/Doorway");
            playerDeath = Content.Load<SoundEffect>("Audio/Death");
        }

        /// <summary>
        /// Fixed precedence: an open auxiliary screen blocks every message box, then the quit, exit
        /// and unworthy boxes in that order. Each modal branch updates only itself and input and
        /// returns, so the transition, world, camera and components stay frozen underneath. Because
        /// the transition is not updated there, a fade started before a box opened resumes only
        /// once the box closes.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            // SCREENS NEED TO COME FIRST
            if (this.auxilliaryScreen != null)
            {
                this.auxilliaryScreen.Update(gameTime);
                this.input.Update(gameTime);
                return;
            }

            if (this.quitGameMessageScreen != null)
            {
                this.quitGameMessageScreen.Update(gameTime);
                this.input.Update(gameTime);
                return;
            }

            if (this.exitGameMessageScreen != null)
            {
                this.exitGameMessageScreen.Update(gameTime);
                this.input.Update(gameTime);
                return;
            }

            if (this.unworthyMessageScreen != null)
            {
                this.unworthyMessageScreen.Update(gameTime);
                this.input.Update(gameTime);
                return;
            }

            this.transition.Update(gameTime);

            if (pauseScreen == null)
            {
                base.Update(gameTime);
                if (LoreActive == false)
                {
                    world.Update(gameTime);
                    CheckQuestLogic();
                    player.TimePlayed += gameTime.ElapsedGameTime;
                    // Falling below the level's bottom counts as death, once until the reload.
                    // currentLevel becomes RespawnLevel and the reload goes through
                    // Level_LevelLoaded with playerDead set.
                    if (player.PlayerEntity.Position.Y > level.TotalHeight && !playerDead)
                    {
                        playerDead = true;
                        playerDeath.Play(this.GameSettings.SoundEffectVolume, 0f, 0f);
                        currentLevel = player.RespawnLevel;
                        transition.Exit();
                    }

                    // 4416 is the X past which the credits walk ends and play restarts from a
                    // clean hub, with quests reset as in EndConfirmed.
                    if (currentLevel == "CreditScreen" 
                        && player.PlayerEntity.Position.X > 4416)
                    {
                        player.Reset();
                        QuestLogic.Reset();

                        currentLevel = "Zone0Level0";
                        transition.Exit();
                    }

                    UpdateCamera();
                    UpdateOverfloater();
                    // The countdown ticks only while neither pause nor lore is up, so those stop
                    // the clock.
                    if (levelTimePressure.IsRunning)
                    {
                        levelTimePressure.Update(gameTime.ElapsedGameTime);
                    }
                    if (rumbleTimer.IsRunning)
                    {
                        rumbleTimer.Update(gameTime.ElapsedGameTime);
                        ApplyRumble();
                    }
                    if (doors.Enabled)
                    {
                        doors.CheckCollision(world.Player.BoundingRectangle.ToRectangle());
                    }
                }
                else
                {
                    loreScreen.Update(gameTime);
                }
            }
            else
            {
                input.Update(gameTime);
                pauseScreen.Update(gameTime);
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            if (this.auxilliaryScreen != null)
            {
                this.auxilliaryScreen.Draw(gameTime);
            }
            else
            {
                base.Draw(gameTime);

                if (pauseScreen != null)
                {
                    pauseScreen.Draw(gameTime);
                }
                else if (this.exitGameMessageScreen != null)
                {
                    this.exitGameMessageScreen.Draw(gameTime);
                }
                else if (quitGameMessageScreen != null)
                {
                    this.quitGameMessageScreen.Draw(gameTime);
                }
                else if (this.unworthyMessageScreen != null)
                {
                    this.unworthyMessageScreen.Draw(gameTime);
                }

                // CoreLit is recomputed during Draw, and the lore screen is drawn only in levels
                // with a core. Death lore relies on respawn levels having one.
                if(level.CoreRectangle != null)
                {
                    level.CoreLit = player.PlayerEntity.BoundingRectangle.ToRectangle().Intersects(level.CoreRectangle.Value);
                    if (level.CoreLit)
                    {
                        spriteBatch.Draw(coreGlow, new Vector2(level.CoreRectangle.Value.X - 64 + CameraOffset.X,
                                                               level.CoreRectangle.Value.Y - 64 + CameraOffset.Y),
                                                               new Color(Color.Green, 95));
                        if (currentLevel == "Zone0Level0")
                        {
                            spriteBatch.Draw(pressX, player.PlayerEntity.Position + CameraOffset 
                                + new Vector2(-30f, -150f), Color.White);
                        }
                    }
                    if (loreScreen != null)
                    {
                        loreScreen.Draw(gameTime);
                    }
                }

                if (currentLevel == "Zone0Level0" && Alpha == 1.0f)
                {
                    spriteBatch.Draw(title, new Vector2(1600f + CameraOffset.X,
                                                        520f - 28f + CameraOffset.Y), Color.White);
                }
                // Shows seconds and tenths. Remaining.Seconds ignores minutes, so a countdown over
                // 60 seconds would misshow.
                if (levelTimePressure.IsRunning)
                {
                    string timeStr = string.Format("{0}.{1}", levelTimePressure.Remaining.Seconds,
                        levelTimePressure.Remaining.Milliseconds / 100);
                    spriteBatch.DrawString(loreFont, timeStr, new Vector2(1000f, 100f), Color.Yellow);
                }
            }

            spriteBatch.End();
        }

        /// <summary>
        /// With no debugger attached, any exception escaping the game starts an ExceptionGame
        /// showing it instead of closing.
        /// </summary>
        public static void Run<T>() where T : Game, new()
        {
            if (Debugger.IsAttached)
            {
                using (var game = new T())
                {
                    game.Run();
                }
            }
            else
            {
                // The failed game is disposed only after the error game: MonoGame deletes a
                // disposed game's GL context on the next game's first frame, after SDL has shut
                // down, which crashes.
                T failed = null;
                try
                {
                    failed = new T();
                    failed.Run();
                }
                catch (Exception e)
                {
                    using (var game = new ExceptionGame(e))
                    {
                        game.Run();
                    }
                }
                finally
                {
                    if (failed != null)
                        failed.Dispose();
                }
            }
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Both special cases fall through to the general tail, so currentLevel, spawnIndex and
        /// transition.Exit() are always set from the exit box in the end. Exit() may be called
        /// twice in one exit to the hub; that is why the general assignment must stay last.
        /// </summary>
        private void Player_LevelExited(object sender, LevelExitArgs e)
        {
            // NOTE: the ordering of these ifs matter somewhat; any unique level-changing directions
            // should be checked for last or else the hub transition might not be quite right
            if (e.ExitBox.DestinationLevel == "CreditScreen")
            {
                this.currentLevel = "CreditScreen";
                this.auxilliaryScreen = new EndGameSequence();
                this.auxilliaryScreen.Initialize(this);
                auxilliaryScreen.ScreenDied += AuxilliaryScreen_ScreenDied;

                SetPresenceInfo(GamerPresenceMode.WonTheGame, null);

                GameSettings.HasBeaten = true;
                SettingsStorage.SaveSettings(GameSettings, SettingsFile);
            }
            if (e.ExitBox.DestinationLevel == "Zone0Level0")
            {
                currentLevel = e.ExitBox.DestinationLevel;
                this.doors.Enabled = true;
                this.doors.Visible = true;
                this.inhibitDoorEntry = true;

                SetPresenceInfo(GamerPresenceMode.AtMenu, null);
                transition.Exit();
            }

            if (levelTimePressure.IsRunning)
            {
                levelTimePressure.Abort();
            }
            currentLevel = e.ExitBox.DestinationLevel;
            spawnIndex = e.ExitBox.DestinationSpawnPointId;
            transition.Exit();
        }

        /// <summary>
        /// Runs after every LoadLevel, which Transition_TransitionComplete calls once the fade-out
        /// ends. The world is repopulated before spawning so the player appears among the new
        /// tiles. transition.Enter() then fades back in.
        /// </summary>
        private void Level_LevelLoaded(object sender, EventArgs e)
        {
            var nameIsMap = true;
            if (currentLevel == "CreditScreen")
            {
                nameIsMap = false;
            }
            else if (currentLevel == "Zone0Level0")
            {
                nameIsMap = false;
            }

            // Processing levels
            world.PlaceSolidTiles(level.EdgeTilePositions.ToArray());
            world.PlaceBreakableTiles(level.BreakTilePositions.ToArray());
            world.PlaceGeysers(level.GeyserPositions.ToArray());
            // A death respawns at the core, not at a spawn point. Any respawn level therefore
            // needs a core, or this throws. Deaths is counted here, once per reload, not where the
            // death was detected.
            if (playerDead)
            {
                var core = level.CoreRectangle;
                if (!core.HasValue)
                {
                    throw new InvalidOperationException("Cannot respawn in levels with no core");
                }
                var spawnPos = new Vector2(core.Value.X, core.Value.Y);
                world.SpawnPlayer(spawnPos);
                if (levelTimePressure.IsRunning)
                {
                    levelTimePressure.Abort();
                }

                playerDead = false;

                ++player.Deaths;
                UpdateCamera();
                UpdateOverfloater();
                // Death messages get harsher with Deaths. 1 to 9 deaths pick indexes 0 to 2, 10 to
                // 19 pick 3 to 5, and 20 or more pick 6 to 9. The upper bounds of Random.Next are
                // exclusive, so random.Next(6, 10) covers the last four of the ten lines. Adding
                // messages means changing these ranges.
                var deathState = 0;
                if (player.Deaths > 9)
                {
                    ++deathState;
                }
                if (player.Deaths > 19)
                {
                    ++deathState;
                }
                if (deathState == 0)
                {
                    textIndex = random.Next(0, 3);
                }
                else if (deathState == 1)
                {
                    textIndex = random.Next(3, 6);
                }
                else
                {
                    textIndex = random.Next(6, 10);
                }
                TriggerLore(deathLore[textIndex], false, true);
            }
            else
            {
                // An exit may name a spawn point the target level lacks. It then falls back to
                // spawn point 0, so any level without spawn points still fails here.
                if (spawnIndex >= level.SpawnPoints.Count)
                {
                    spawnIndex = 0;
                }
                world.SpawnPlayer(level.SpawnPoints[spawnIndex].Location);
            }

            transition.Enter();

            // Copying stuff for the player
            player.ExitBoxes = level.ExitBoxes;
            player.Roots = level.RootPositions;
            player.Topines = level.TopinePositions;
            player.AbilityLocation = null;
            // (-1, -1) marks a level with no statue. The ability is offered only if the player
            // lacks every bit of AbilityFound. AbilityLocation is cleared first so no statue
            // carries over from the previous level.
            if (level.Level.StatueLocation != new Vector2(-1f, -1f) &&
                (player.Abilities & level.Level.AbilityFound) == Ability.None)
            {
                player.AbilityLocation = level.Level.StatueLocation;
                player.LevelAbility = level.Level.AbilityFound;
            }

            // Timed levels replace the countdown with a fresh one and subscribe once. Leaving the
            // level or dying aborts it, so at most one countdown is live.
            if (level.Level.Name == "Zone4Level1")
            {
                levelTimePressure = new Countdown(TimeSpan.FromSeconds(45.0));
                levelTimePressure.TimeOut += LevelTimePressure_TimeOut;
                levelTimePressure.Go();
            }
            if (level.Level.Name == "Zone4Level3")
            {
                levelTimePressure = new Countdown(TimeSpan.FromSeconds(35.0));
                levelTimePressure.TimeOut += LevelTimePressure_TimeOut;
                levelTimePressure.Go();
            }
            if (level.Level.Name == "Zone4Level5")
            {
                levelTimePressure = new Countdown(TimeSpan.FromSeconds(25.0));
                levelTimePressure.TimeOut += LevelTimePressure_TimeOut;
                levelTimePressure.Go();
            }

            // Presence reads the zone from the fifth character of the level name. For example,
            // "Zone3Level6"[4] is '3', giving zone 3. Only names in the form "ZoneN..." with a
            // single digit parse; the hub and the credits are excluded above.
            if (nameIsMap)
            {
                int curZone = Int32.Parse(currentLevel[4].ToString());
                if (curZone != 4)
                {
                    SetPresenceInfo(GamerPresenceMode.Level, curZone);
                }
                else
                {
                    SetPresenceInfo(GamerPresenceMode.LookingForGames, null);
                }
            }
        }

        /// <summary>
        /// Takes the same path as falling out of the level. timeoutFailure is read and cleared by
        /// TriggerLore when the death lore appears after the reload.
        /// </summary>
        private void LevelTimePressure_TimeOut(object sender, EventArgs e)
        {
            playerDead = true;
            playerDeath.Play(this.GameSettings.SoundEffectVolume, 0f, 0f);
            timeoutFailure = true;
            currentLevel = player.RespawnLevel;
            transition.Exit();
        }
        #endregion
    }
}
