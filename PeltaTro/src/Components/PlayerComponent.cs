/*
 * Turns controller input into movement flags on a physics entity each frame, and watches that
 * entity for pickups, topine charging, motion-state changes and level exits. While the game is
 * active and no lore is shown, Update copies input to the entity. It then plays landing and
 * wall-jump sounds, picks an animation clip, and tests the player's bounds against roots, the
 * level's ability pickup and topine points. Results leave through events (root, ability, stormpod,
 * geyser, level exit) and through the carried root bit mask and ability mask. Draw renders the
 * sprite and a fading trail kept in a position queue that Draw both reads and refills.
 * PlayerEntity must be assigned before Initialize, Abilities or Reset, and Roots and Topines
 * before the first active Update.
 */
#region Using directives
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using OpacsData;
using OpacsPhysics;
using PeltaTro.Utilities;
using PeltaTro.Elements;
#endregion

namespace PeltaTro.Components
{
    /// <summary>
    /// Links the input service to the local physics model.
    /// </summary>
    public class PlayerComponent : DrawableGameComponent, IPlayerService
    {
        #region Fields

        /// <summary>
        /// Assigned from outside through PlayerEntity; Initialize, ApplyAbilities and every check
        /// dereference it without a null test.
        /// </summary>
        private PlayerEntity playerEntity;
        private IInputService inputService;

        private Texture2D spriteSheet;

        /// <summary>
        /// Incremented once per root picked up in CheckRoots and zeroed by Reset; it is kept apart
        /// from rootFlags, so it can differ from TotalRoots when either is set from outside.
        /// </summary>
        int rootCount;
        /// <summary>
        /// Bit mask of collected roots, one IdFlag bit per root; the Roots setter uses it to drop
        /// roots already carried.
        /// </summary>
        private ulong rootFlags;
        /// <summary>
        /// Change this through the Abilities setter or follow it with ApplyAbilities, as Reset
        /// does; otherwise the entity's capability flags go stale.
        /// </summary>
        private Ability abilities;

        private int deaths;

        /// <summary>
        /// Changed only when horizontal velocity is nonzero, so the player keeps the last facing
        /// while standing still; Draw uses it for flipping and the wall offset.
        /// </summary>
        bool faceRight = true;

        /// <summary>
        /// Set on a geyser jump and cleared by most motion states and by the jump crest event;
        /// while true, Draw records trail positions.
        /// </summary>
        bool isBlurred = false;

        /// <summary>
        /// Recomputed from scratch on every CheckTopine call.
        /// </summary>
        bool overTopine = false;
        /// <summary>
        /// Toggled by the entity's topine charge enter and exit events; it both records a trail and
        /// lengthens it through BlurLength.
        /// </summary>
        bool topineBlur = false;

        /// <summary>
        /// Null when the level has no ability pickup or once it has been collected; clearing it
        /// stops AbilityCollected from firing again.
        /// </summary>
        private Nullable<Vector2> abilityLocation = null;

        // Audio
        private SoundEffect footstep;
        private SoundEffect jumpSound;
        private SoundEffect landSound;
        private SoundEffect rootSound;
        private SoundEffect wallJumpSound;
        private SoundEffect abilitySound;
        private SoundEffect geyserSound;
        private SoundEffect stormpodSound;

        private SoundEffect topineSound;
        private SoundEffect completedQuestSound;

        /// <summary>
        /// Loaded in LoadContent, and Initialize calls its Initialize afterwards.
        /// </summary>
        private SpriteAnimationPlayer animationPlayer;
        /// <summary>
        /// The motion state seen on the previous ProcessAnimation call; DoSfx compares it with the
        /// current state, so it must read it before ProcessAnimation overwrites it.
        /// </summary>
        private PlayerEntity.MotionState previousState;

        /// <summary>
        /// Default respawn level until RespawnLevel is set.
        /// </summary>
        private string respawnLevelName = "Zone1Corridor";

        /// <summary>
        /// Supplied by the level; GetActiveDoor tolerates null, while roots and topines are
        /// iterated without a null check.
        /// </summary>
        private List<ExitBox> exitBoxes;
        private List<Root> roots;
        private List<Vector2> topines;

        /// <summary>
        /// Which ability the pickup at abilityLocation grants; CheckAbilityCollision uses it to
        /// decide whether a quest flag gates collection.
        /// </summary>
        private Ability levelAbility;

        // Stormpod delay
        private Countdown stormpodDelay =
            new Countdown(TimeSpan.FromSeconds(1.5));
        /// <summary>
        /// True from a stormpod detonation until stormpodDelay times out, which gives a 1.5 second
        /// cooldown; the countdown is only advanced while this is true.
        /// </summary>
        private bool inhibitStormpod = false;

        /// <summary>
        /// Past trail positions, oldest first; Draw fades them from transparent at the oldest
        /// towards opaque at the newest.
        /// </summary>
        private Queue<Vector2> blurQueue = new Queue<Vector2>();
        /// <summary>
        /// Set when a jump starts on a geyser, so the next Rising transition picks the blurred jump
        /// clip; cleared on the first Falling frame.
        /// </summary>
        private bool geyserJump = false;

        /// <summary>
        /// Occurs when the player jumps on a geyser.
        /// </summary>
        public event EventHandler<GeyserEventArgs> GeyserJumped;

        #endregion

        #region Constructors

        public PlayerComponent(Game game)
            : base(game)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a reference to the game object.
        /// </summary>
        public OpacsGame Game
        {
            // The as cast yields null if the host game is not an OpacsGame, and every member that
            // reads Game.GameSettings, Game.SpriteBatch and the like assumes it is.
            get { return base.Game as OpacsGame; }
        }

        /// <summary>
        /// Gets and sets the level exits used for determining levelnames and respawn
        /// locations.
        /// </summary>
        public List<ExitBox> ExitBoxes
        {
            get { return exitBoxes; }
            set { exitBoxes = value; }
        }

        /// <summary>
        /// Gets and sets the physics entity.
        /// </summary>
        public PlayerEntity PlayerEntity
        {
            get { return playerEntity; }
            set { playerEntity = value; }
        }

        /// <summary>
        /// Gets and sets the respawn level.
        /// </summary>
        public string RespawnLevel
        {
            get { return respawnLevelName; }
            set { respawnLevelName = value; }
        }

        /// <summary>
        /// Occurs when the player detonates his internal stormpod.
        /// </summary>
        public event EventHandler<StormpodEventArgs> StormpodDetonated;

        /// <summary>
        /// Occurs when the player exits a level.
        /// </summary>
        public event EventHandler<LevelExitArgs> LevelExited;

        /// <summary>
        /// Occurs when the player collects a root.
        /// </summary>
        public event EventHandler<RootCollectedEventArgs> RootCollected;

        /// <summary>
        /// Occurs when the player collects an ability.
        /// </summary>
        public event EventHandler AbilityCollected;

        /// <summary>
        /// Gets and sets the number of deaths.
        /// </summary>
        public int Deaths
        {
            get { return deaths; }
            set { deaths = value; }
        }

        /// <summary>
        /// Gets a value indicating if the player is over the topine.
        /// </summary>
        public bool IsOverTopine
        {
            get
            {
                return overTopine;
            }
        }

        /// <summary>
        /// Gets a value indicating the length of the player's blur.
        /// </summary>
        public int BlurLength
        {
            get
            {
                // Trail length in frames: 7 normally and 15 while the topine charge is active;
                // Draw trims the queue to this size.
                int retVal = 7;

                if (topineBlur)
                {
                    retVal = 15;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Auto-property that Reset zeroes; nothing in this class advances it.
        /// </summary>
        public TimeSpan TimePlayed
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the total number of roots the player is
        /// carrying.
        /// </summary>
        public int TotalRoots
        {
            get
            {
                // Counts set bits by walking a single bit from bit 0 to bit 63; for example,
                // rootFlags 0b1011 gives 3.
                ulong curFlagVal = 1;
                int numRoots = 0;

                for (int i = 0; i < 64; i++)
                {
                    if ((rootFlags & curFlagVal) != 0)
                    {
                        numRoots++;
                    }

                    curFlagVal = curFlagVal << 1;
                }

                return numRoots;
            }
        }
        /// <summary>
        /// Gets and sets the number of roots the player is carrying.
        /// </summary>
        public int RootCount
        {
            get { return rootCount; }
            set { rootCount = value; }
        }

        /// <summary>
        /// Gets and sets the root flags.
        /// <para>
        /// Use the flag on the root to determine which root the player is carrying.
        /// </para>
        /// </summary>
        public ulong RootFlags
        {
            get { return rootFlags; }
            set { rootFlags = value; }
        }

        /// <summary>
        /// Gets and sets the topines.
        /// </summary>
        public List<Vector2> Topines
        {
            get { return topines; }
            set { topines = value; }
        }

        /// <summary>
        /// Gets and sets a collection of roots.
        /// <para>
        /// Any roots collected may be removed from the collection.
        /// </para>
        /// </summary>
        public List<Root> Roots
        {
            get { return roots; }
            set
            {
                // Removes roots already carried from the list passed in, changing the caller's
                // list; removal is a second pass because removing inside the foreach would throw.
                // Example: with rootFlags 0b10, roots with IdFlag 0b01 and 0b10 leave only the
                // first. A null value throws.
                List<Root> toRemove = new List<Root>();

                foreach (Root x in value)
                {
                    if ((rootFlags & x.IdFlag) != 0)
                    {
                        toRemove.Add(x);
                    }
                }

                foreach (Root x in toRemove)
                {
                    value.Remove(x);
                }

                roots = value;
            }
        }

        public Nullable<Vector2> AbilityLocation
        {
            get { return abilityLocation; }
            set { abilityLocation = value; }
        }

        public Ability LevelAbility
        {
            get { return levelAbility; }
            set { levelAbility = value; }
        }

        public void CompletedQuest()
        {
            // Plays the quest-complete sound at the settings volume, with zero pitch and pan, and
            // changes no state.
            completedQuestSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
        }

        /// <summary>
        /// Gets and sets the player's abilities.
        /// </summary>
        public Ability Abilities
        {
            get { return abilities; }
            set
            {
                // Pushes the new mask to the entity at once, so playerEntity must already be set.
                abilities = value;

                ApplyAbilities();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the first exit box, in list order, whose bounds overlap the player's rectangle,
        /// or null if there is no list or no overlap.
        /// </summary>
        private ExitBox GetActiveDoor()
        {
            if (exitBoxes != null)
            {
                foreach (ExitBox x in exitBoxes)
                {
                    if (x.Bounds.Intersects(playerEntity.BoundingRectangle.ToRectangle()))
                    {
                        return x;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the player's abilities to the core PlayerEntity object.
        /// </summary>
        private void ApplyAbilities()
        {
            // Every capability is cleared first, so a bit removed from the mask also turns the
            // capability off; each set bit then re-enables its own flag. Stormpod bits are not
            // mapped here; Input_YPressed reads them from the mask directly.
            playerEntity.CanDoubleJump = false;
            playerEntity.CanDoubleJumpHigher = false;
            playerEntity.CanWallStick = false;
            playerEntity.CanClimb = false;
            playerEntity.CanGlide = false;
            playerEntity.CanGlideLonger = false;
            playerEntity.FasterOnTopine = false;
            playerEntity.IsFastestOnTopine = false;

            if ((abilities & Ability.DoubleJump) != 0)
            {
                playerEntity.CanDoubleJump = true;
            }
            if ((abilities & Ability.DoubleJumpHigher) != 0)
            {
                playerEntity.CanDoubleJumpHigher = true;
            }
            if ((abilities & Ability.WallStick) != 0)
            {
                playerEntity.CanWallStick = true;
            }
            if ((abilities & Ability.Climb) != 0)
            {
                playerEntity.CanClimb = true;
            }
            if ((abilities & Ability.Glide) != 0)
            {
                playerEntity.CanGlide = true;
            }
            if ((abilities & Ability.GlideLonger) != 0)
            {
                playerEntity.CanGlideLonger = true;
            }
            if ((abilities & Ability.Topine) != 0)
            {
                playerEntity.FasterOnTopine = true;
            }
            if ((abilities & Ability.GoldenTopine) != 0)
            {
                playerEntity.IsFastestOnTopine = true;
            }
        }

        private void CheckAbilityCollision()
        {
            // Glide, Sprint and WallStick can always be collected, while StormPod, Topine and
            // DoubleJump each need their quest flag; any other levelAbility is never collected.
            // Collection needs the pickup point, truncated to int, inside the player rectangle.
            // This method leaves the ability mask unchanged; it only raises AbilityCollected,
            // plays a sound and clears the location.
            if (abilityLocation.HasValue)
            {
                bool checkCollision = false;

                if (levelAbility == Ability.Glide ||
                    levelAbility == Ability.Sprint ||
                    levelAbility == Ability.WallStick)
                {
                    checkCollision = true;
                }
                else if (levelAbility == Ability.StormPod)
                {
                    if (QuestLogic.IsBigMushroomFound)
                    {
                        checkCollision = true;
                    }
                }
                else if (levelAbility == Ability.Topine)
                {
                    if (QuestLogic.HasSpelledYalta)
                    {
                        checkCollision = true;
                    }
                }
                else if (levelAbility == Ability.DoubleJump)
                {
                    if (QuestLogic.HasMassagedVos)
                    {
                        checkCollision = true;
                    }
                }

                if (checkCollision)
                {
                    if (playerEntity.BoundingRectangle.ToRectangle().
                        Contains((int)abilityLocation.Value.X,
                        (int)abilityLocation.Value.Y))
                    {
                        // Raise the event
                        if (AbilityCollected != null)
                        {
                            AbilityCollected(this, EventArgs.Empty);
                        }

                        abilitySound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);

                        abilityLocation = null;
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the player has collided with a root.
        /// </summary>
        private void CheckRoots()
        {
            // Collects at most one root per call because the loop breaks on the first hit; other
            // overlapping roots are picked up on later frames.
            Root foundRoot = null;

            // See if any roots are comming in contact with the player
            foreach (Root root in roots)
            {
                if (playerEntity.BoundingRectangle.ToRectangle().Contains(
                    (int)root.Position.X,
                    (int)root.Position.Y))
                {
                    // The bit is set before the event is raised, so handlers already see the root
                    // counted in RootFlags and TotalRoots.
                    rootFlags |= root.IdFlag;
                    foundRoot = root;
                    break;
                }
            }

            if (foundRoot != null)
            {
                // Raise the event
                if (RootCollected != null)
                {
                    // Raised before the root is removed, so handlers still find it in Roots.
                    RootCollected(this, new RootCollectedEventArgs(foundRoot.Position));
                }

                // Remove the root
                roots.Remove(foundRoot);

                // The root pickup plays at a quarter of the settings volume.
                rootSound.Play(Game.GameSettings.SoundEffectVolume * 0.25f, 0, 0);

                rootCount++;
            }
        }

        private void CheckTopine()
        {
            // Points are only tested when the entity has FasterOnTopine; otherwise overTopine
            // stays false.
            overTopine = false;

            if (playerEntity.FasterOnTopine)
            {
                foreach (Vector2 currentVector in topines)
                {
                    if (playerEntity.BoundingRectangle.ToRectangle().Contains(
                        (int)currentVector.X,
                        (int)currentVector.Y))
                    {
                        // The charge and its sound fire only when the entity is not already
                        // charged, so standing on a topine does not retrigger them each frame.
                        if (!playerEntity.IsTopineCharged)
                        {
                            playerEntity.ChargeTopine();

                            topineSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
                        }

                        overTopine = true;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the player to original state.
        /// </summary>
        public void Reset()
        {
            // Clears time played, root count, abilities (and, through ApplyAbilities, the entity's
            // flags), deaths and carried roots; it leaves the respawn level, trail and stormpod
            // cooldown as they are.
            TimePlayed = TimeSpan.Zero;

            rootCount = 0;
            abilities = 0;
            ApplyAbilities();

            Deaths = 0;

            rootFlags = 0;
        }

        #endregion

        /// <summary>
        /// Handles sound effects based on state transitions.
        /// </summary>
        /// <remarks>
        /// The player entity does not trigger events, so we are
        /// comparing the previous state to the current state here
        /// to play some sound effects.
        /// </remarks>
        private void DoSfx()
        {
            // Look for landing:
            if (previousState == PlayerEntity.MotionState.Falling)
            {
                // A landing is a change from Falling to Idling or Running.
                if (playerEntity.State == PlayerEntity.MotionState.Idling)
                {
                    landSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
                }
                else
                {
                    // A Falling to Running change also counts as a landing; any other state after
                    // Falling plays nothing.
                    if (playerEntity.State == PlayerEntity.MotionState.Running)
                    {
                        landSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
                    }
                }
            }

            // Look for walljump:
            if (previousState == PlayerEntity.MotionState.Gripping ||
                previousState == PlayerEntity.MotionState.Climbing)
            {
                // A change from wall sliding to Running or Gliding counts as a wall jump
                // and plays at half volume.
                if (playerEntity.State == PlayerEntity.MotionState.Running ||
                    playerEntity.State == PlayerEntity.MotionState.Gliding)
                {
                    // Leaving Gripping or Climbing for Running or Gliding is treated as a wall
                    // jump and played at half volume.
                    wallJumpSound.Play(Game.GameSettings.SoundEffectVolume * 0.5f, 0, 0);
                }
            }
        }

        #region Animation

        /// <summary>
        /// Handles animation and related sound effects.
        /// </summary>
        private void ProcessAnimation(GameTime gameTime)
        {
            // Look for a state transition
            switch (playerEntity.State)
            {
                // This would catch a transition from moving to standing
                case PlayerEntity.MotionState.Idling:
                    isBlurred = false; // Reset the blur

                    if (previousState != PlayerEntity.MotionState.Idling)
                    {
                        // Each case forces a new clip only on the frame the state changes;
                        // blending is used only between Idling and Running.
                        bool blend = false;
                        if (previousState == PlayerEntity.MotionState.Running)
                        {
                            blend = true;
                        }

                        animationPlayer.ForceAnimationClip((int)PlayerAnimationState.Stand,
                            blend, true);
                    }

                    previousState = PlayerEntity.MotionState.Idling;
                    break;

                // This would catch a transition from standing to moving
                case PlayerEntity.MotionState.Running:
                    if (previousState != PlayerEntity.MotionState.Running)
                    {
                        bool blend = false;
                        if (previousState == PlayerEntity.MotionState.Idling)
                        {
                            blend = true;
                        }

                        animationPlayer.ForceAnimationClip((int)PlayerAnimationState.Run,
                            blend, true);
                    }

                    previousState = PlayerEntity.MotionState.Running;
                    break;

                case PlayerEntity.MotionState.Rising:
                    if (previousState != PlayerEntity.MotionState.Rising)
                    {
                        // A geyser jump swaps in the blurred jump clip and keeps the trail running
                        // until the crest event or a later state clears isBlurred.
                        int clip = (int)PlayerAnimationState.Jump;
                        
                        if (geyserJump)
                        {
                            isBlurred = true;
                            clip = (int)PlayerAnimationState.BlurredJump;
                        }
                        
                        animationPlayer.ForceAnimationClip(clip, true, false);
                    }

                    previousState = PlayerEntity.MotionState.Rising;
                    break;

                // There is no transition going to jumping, but we will see airborne falling after the
                // jump fades
                case PlayerEntity.MotionState.Falling:
                    isBlurred = false; // Reset the blur

                    if (previousState != PlayerEntity.MotionState.Falling)
                    {
                        // The crest clip starts the first time the entity begins falling.
                        animationPlayer.ForceAnimationClip((int)PlayerAnimationState.Crest, true, false);
                    }

                    // Cleared here so that a later ordinary jump plays the plain jump clip.
                    geyserJump = false;
                    previousState = PlayerEntity.MotionState.Falling;
                    break;

                case PlayerEntity.MotionState.Gripping:
                    isBlurred = false; // Reset the blur

                    if (previousState != PlayerEntity.MotionState.Gripping)
                    {
                        animationPlayer.ForceAnimationClip((int)PlayerAnimationState.SlideLeft, false, false);
                    }

                    previousState = PlayerEntity.MotionState.Gripping;
                    break;

                case PlayerEntity.MotionState.Climbing:
                    isBlurred = false; // Reset the blur

                    if (previousState != PlayerEntity.MotionState.Climbing)
                    {
                        animationPlayer.ForceAnimationClip((int)PlayerAnimationState.SlideRight, false, true);
                    }

                    previousState = PlayerEntity.MotionState.Climbing;
                    break;

                case PlayerEntity.MotionState.Gliding:
                    isBlurred = false; // Reset the blur

                    if (previousState != PlayerEntity.MotionState.Gliding)
                    {
                        animationPlayer.ForceAnimationClip((int)PlayerAnimationState.Fall, true, true);
                    }

                    previousState = PlayerEntity.MotionState.Gliding;
                    break;
            }

            // The player advances every frame, whether or not a new clip was forced.
            animationPlayer.Update(gameTime);
        }

        #endregion

        #region XNA Methods

        /// <summary>
        /// Initializes this component.
        /// </summary>
        public override void Initialize()
        {
            // The input service must be registered in Game.Services before this runs; otherwise
            // InvalidOperationException is thrown.
            inputService = (IInputService)Game.Services.
                GetService(typeof(IInputService));

            if (inputService == null)
            {
                throw new InvalidOperationException("IInputService " +
                    "component not specified");
            }

            inputService.APressed += new EventHandler(Input_APressed);
            inputService.XPressed += new EventHandler(Input_XPressed);
            inputService.YPressed += new EventHandler(Input_YPressed);

            // Stormpod delay
            stormpodDelay.TimeOut += new EventHandler(StormpodDelay_TimeOut);

            // These subscriptions dereference playerEntity, so the entity must be assigned before
            // Initialize.
            playerEntity.JumpCrestReached += new EventHandler(PlayerEntity_JumpCrestReached);

            playerEntity.TopineChargeEnter += new EventHandler(PlayerEntity_TopineChargeEnter);
            playerEntity.TopineChargeExit += new EventHandler(PlayerEntity_TopineChargeExit);

            playerEntity.Jumped += new EventHandler(PlayerEntity_Jumped);

            base.Initialize();
            // animationPlayer is loaded in LoadContent, which DrawableGameComponent's Initialize
            // calls, so this line has to follow base.Initialize.
            animationPlayer.Initialize();
        }

        /// <summary>
        /// Loads content for this component.
        /// </summary>
        protected override void LoadContent()
        {
            // Assets come from the game's shared content manager, so they live as long as the
            // game's content does.
            spriteSheet = Game.Content.Load<Texture2D>("Textures/OpacSprites");
            
            // Audio
            footstep = Game.Content.Load<SoundEffect>("Audio/Step1");
            jumpSound = Game.Content.Load<SoundEffect>("Audio/Jump");
            geyserSound = Game.Content.Load<SoundEffect>("Audio/Geyser");
            rootSound = Game.Content.Load<SoundEffect>("Audio/Root");
            abilitySound = Game.Content.Load<SoundEffect>("Audio/ItemGrab");
            stormpodSound = Game.Content.Load<SoundEffect>("Audio/Stormpod");
            topineSound = Game.Content.Load<SoundEffect>("Audio/TopineSound");

            completedQuestSound = Game.Content.Load<SoundEffect>("Audio/OJPuzzle");

            landSound = Game.Content.Load<SoundEffect>("Audio/Land");
            wallJumpSound = Game.Content.Load<SoundEffect>("Audio/WallJump");

            animationPlayer = Game.Content.Load<SpriteAnimationPlayer>("OpacsAnimation");
        }

        /// <summary>
        /// Updates this component.
        /// </summary>
        /// <param name="gameTime"></param>
        public override void Update(GameTime gameTime)
        {
            // Input, sounds, animation and collision checks are skipped while the window is
            // inactive or lore is shown. The stormpod countdown below still runs, so the cooldown
            // keeps elapsing in the meantime.
            if ((Game.IsActive) && (!Game.LoreActive))
            {
                playerEntity.MoveLeft = inputService.MoveLeft;
                playerEntity.MoveRight = inputService.MoveRight;
                playerEntity.MoveUp = inputService.MoveUp;
                playerEntity.GravitySpecial = inputService.Trigger;

                if (playerEntity.Velocity.X > 0)
                {
                    faceRight = true;
                }
                if (playerEntity.Velocity.X < 0)
                {
                    faceRight = false;
                }

                // DoSfx runs before ProcessAnimation because ProcessAnimation overwrites
                // previousState; swapping them would hide every transition from DoSfx.
                DoSfx();
                ProcessAnimation(gameTime);

                CheckRoots();
                CheckAbilityCollision();
                CheckTopine();
            }

            // Update the stormpod delay
            if (inhibitStormpod)
            {
                // Advanced only during a cooldown; the TimeOut handler clears inhibitStormpod.
                stormpodDelay.Update(gameTime.ElapsedGameTime);
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the player.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // A 128 by 128 destination centred on the entity position, moved by the camera offset
            // and raised 12 pixels. Example: position (300, 200) with offset (-100, 0) gives X =
            // 300 - 64 - 100 = 136 and Y = 200 - 64 - 12 = 124.
            Rectangle destRectPlayer = new Rectangle((int)playerEntity.Position.X - 64 + (int)Game.CameraOffset.X,
                (int)playerEntity.Position.Y - 64 + (int)Game.CameraOffset.Y - 12, 128, 128);

            if (playerEntity.State == PlayerEntity.MotionState.Gripping ||
                playerEntity.State == PlayerEntity.MotionState.Climbing)
            {
                // While gripping or climbing, the sprite moves 33 pixels left when facing right
                // and 33 pixels right when facing left.
                int amount = 33;
                if (faceRight)
                {
                    amount = -amount;
                }
                destRectPlayer.X += amount;
            }

            SpriteEffects spriteEffect = SpriteEffects.None;

            // The sprite is flipped horizontally when facing right and drawn unflipped when facing
            // left.
            if (faceRight)
            {
                spriteEffect = SpriteEffects.FlipHorizontally;
            }

            // Game.Alpha fades the whole player sprite.
            Color playerColor = new Color(Color.White, Game.Alpha);

            // Draw the sprite
            Game.SpriteBatch.Draw(spriteSheet, destRectPlayer,
                animationPlayer.CurrentSourceRectangle,
                playerColor,
                0.0f, new Vector2(0, 0), spriteEffect, 0.0f);

            if (blurQueue.Count > 0)
            {
                // Draw the blur
                float blurAlpha = 0.0f;
                // Copies are drawn oldest first with rising alpha; with 7 entries the alphas are
                // 0, 1/7, 2/7 and so on up to 6/7. Every copy uses the current animation frame and
                // the current flip.
                float blurInc = 1.0f / blurQueue.Count;
                foreach (Vector2 vector in blurQueue)
                {
                    Rectangle destRect = new Rectangle((int)vector.X - 64 + (int)Game.CameraOffset.X,
                        (int)vector.Y - 64 + (int)Game.CameraOffset.Y - 12, 128, 128);
                    Color color = new Color(Color.White, blurAlpha);
                    blurAlpha += blurInc;

                    Game.SpriteBatch.Draw(spriteSheet, destRect,
                        animationPlayer.CurrentSourceRectangle,
                        color,
                        0.0f, new Vector2(0, 0), spriteEffect, 0.0f);
                }
            }
            
            // Check for recording blur
            if (isBlurred || topineBlur)
            {
                Vector2 blurPosition = playerEntity.Position;

                // Adjust for wall slide jump
                if (playerEntity.State == PlayerEntity.MotionState.Gripping ||
                    playerEntity.State == PlayerEntity.MotionState.Climbing)
                {
                    int amount = 33;
                    if (faceRight)
                    {
                        amount = -amount;
                    }
                    blurPosition.X += amount;
                }

                // While a trail is active, the current position is added each drawn frame and the
                // oldest is dropped once the queue exceeds BlurLength.
                blurQueue.Enqueue(blurPosition);
                if (blurQueue.Count > BlurLength)
                {
                    blurQueue.Dequeue();
                }
            }
            else
            {
                // Once the trail is off, each frame adds one position and removes two, so a
                // 7-entry trail shrinks by one per frame and is gone after 7 frames.
                if (blurQueue.Count > 0)
                {
                    Vector2 blurPosition = playerEntity.Position;

                    // Adjust for wall slide jump
                    if (playerEntity.State == PlayerEntity.MotionState.Gripping ||
                        playerEntity.State == PlayerEntity.MotionState.Climbing)
                    {
                        int amount = 33;
                        if (faceRight)
                        {
                            amount = -amount;
                        }
                        blurPosition.X += amount;
                    }

                    blurQueue.Enqueue(blurPosition);

                    // Dequeue, dequeue
                    blurQueue.Dequeue();

                    if (blurQueue.Count > 0)
                    {
                        blurQueue.Dequeue();
                    }
                }
            }
        }
        #endregion

        #region Event Handlers
        private void Input_XPressed(object sender, EventArgs e)
        {
            // A level exit needs the game unpaused and the player overlapping an exit box; the
            // door sound plays only when LevelExited has a subscriber.
            if (!Game.IsPaused)
            {
                ExitBox currentExitBox = GetActiveDoor();

                if (currentExitBox != null)
                {
                    // Raise the event...
                    if (LevelExited != null)
                    {
                        Game.PlayDoorSound();

                        LevelExited(this, new LevelExitArgs(currentExitBox));
                    }
                }
            }
        }

        private void Input_APressed(object sender, EventArgs e)
        {
            // Jump input is ignored while the component is disabled.
            if (!Enabled)
            {
                return;
            }

            if (Game.IsActive && !Game.IsPaused && !Game.LoreActive)
            {
                playerEntity.Jump();

                // Geyser contact is read after Jump is called, and the geyser's value is passed on
                // to GeyserJumped listeners.
                if (playerEntity.IsOnGeyser != null)
                {
                    geyserJump = true;

                    geyserSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
                    isBlurred = true;

                    if (GeyserJumped != null)
                    {
                        GeyserJumped(this, new GeyserEventArgs(playerEntity.IsOnGeyser.Value));
                    }
                }
            }
        }

        private void Input_YPressed(object sender, EventArgs e)
        {
            if (!Enabled)
            {
                return;
            }

            // A detonation needs the StormPod bit, the game unpaused and no running cooldown; it
            // starts the 1.5 second cooldown and a one-second rumble.
            if (!Game.IsPaused && !inhibitStormpod && ((abilities & Ability.StormPod) != 0))
            {
                stormpodSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);

                inhibitStormpod = true;
                stormpodDelay.Go();

                // Vibrate controller for 1 second
                inputService.Rumble(TimeSpan.FromSeconds(1));

                // The event type is 2 when the GoldenStormpod bit is set and 1 otherwise.
                int type = ((abilities & Ability.GoldenStormpod) != 0) ? 2 : 1;

                if (StormpodDetonated != null)
                {
                    StormpodDetonated(this, new StormpodEventArgs(playerEntity.Position, type));
                }
            }
        }

        private void StormpodDelay_TimeOut(object sender, EventArgs e)
        {
            // Ends the cooldown, so the next Y press can detonate again.
            inhibitStormpod = false;
        }

        private void PlayerEntity_JumpCrestReached(object sender, EventArgs e)
        {
            // The jump crest ends a geyser trail even though the entity has not reached Falling
            // yet.
            isBlurred = false;
        }

        private void PlayerEntity_Jumped(object sender, EventArgs e)
        {
            // Play a sound effect
            jumpSound.Play(Game.GameSettings.SoundEffectVolume, 0, 0);
        }

        private void PlayerEntity_TopineChargeEnter(object sender, EventArgs e)
        {
            // Starts the topine trail and raises BlurLength to 15.
            topineBlur = true;
        }

        private void PlayerEntity_TopineChargeExit(object sender, EventArgs e)
        {
            // Stops the topine trail; the queue then fades out in Draw unless a geyser trail is
            // still active.
            topineBlur = false;
        }
        #endregion
    }
}
