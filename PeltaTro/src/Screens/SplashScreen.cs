/*
 * Shows the startup splash. The logo and a line of text fade in over one second, and a jingle
 * plays once the fade-in ends. Three seconds later a prompt with the A button fades in. Pressing
 * A, reported through the input service's APressed event, starts a one-second fade-out, after
 * which the screen unloads its content and closes itself. Initialize must run before Update,
 * because it looks up the input service and starts the prompt timer.
 */
using System;

using PeltaTro.Components;
using PeltaTro.Utilities;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace PeltaTro.Screens
{
    /// <summary>
    /// The screen displayed at startup in the game
    /// </summary>
    public class SplashScreen : Screen
    {
        #region Fields and Properties

        TransitionManager transition;
        TransitionManager iconTransition;
        Countdown iconDisplayTimer;
        Texture2D logo;
        Texture2D controls;
        SpriteFont font;
        string displayText;
        SoundEffect soundEffect;
        /// <summary>
        /// Stays false until the prompt timer fires, so no part of the prompt is drawn before then.
        /// </summary>
        bool showIcon;
        Vector2 textPosition;
        Rectangle logoRect;
        /// <summary>
        /// Set by the input handler but only acted on in Update while the main transition is
        /// Normal, so a press during the fade-in takes effect once the fade-in is over.
        /// </summary>
        bool userSkipped;
        // This is the xbox control button
        Rectangle aSource = new Rectangle(154, 356, 77, 77);
        /// <summary>
        /// The button image is drawn into the gap left by the spaces between "Press" and "to" in
        /// the prompt text.
        /// </summary>
        Rectangle aDestination = new Rectangle(593, 550, 38, 38);
        Vector2 dismissTextPosition = new Vector2(530, 550);
        IInputService input;

        #endregion

        #region Methods

        /// <summary>
        /// Constructs the splash screen
        /// </summary>
        public SplashScreen()
        {
            transition = new TransitionManager();
            transition.EnterDuration = TimeSpan.FromSeconds(1.0);
            transition.ExitDuration = TimeSpan.FromSeconds(1.0);

            transition.TransitionComplete += new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);

            iconTransition = new TransitionManager();
            iconTransition.ExitImmediate(false);

            // Initialize starts the countdown, but Update only ticks it while the main transition
            // is Normal, so the three seconds count from the end of the fade-in.
            iconDisplayTimer = new Countdown(TimeSpan.FromSeconds(3.0));
            iconDisplayTimer.TimeOut += new EventHandler(IconDisplayTimer_TimeOut);
        }

        void IconDisplayTimer_TimeOut(object sender, EventArgs e)
        {
            showIcon = true;
            iconTransition.Enter();
        }

        /// <summary>
        /// Initializes the splash screen
        /// </summary>
        public override void Initialize(OpacsGame game)
        {
            base.Initialize(game);

            // Without the input service the screen could never be skipped, so a missing service
            // throws here instead of being ignored.
            input = game.Services.GetService(typeof(IInputService)) as IInputService;
            if (input == null)
            {
                throw new InvalidOperationException("Input service must be started by now");
            }
            input.APressed += new EventHandler(Input_InputDetected);
            iconDisplayTimer.Go();
        }

        /// <summary>
        /// Loads the content of the splash screen
        /// </summary>
        public override void LoadContent()
        {
            logo = content.Load<Texture2D>(@"Content/Textures/EltaTiaLogo");
            font = content.Load<SpriteFont>(@"Content/Fonts/LabelFont");
            soundEffect = content.Load<SoundEffect>(@"Content/Audio/EltaTiaGames");

            Rectangle viewPort = new Rectangle(game.GraphicsDevice.Viewport.X, game.GraphicsDevice.Viewport.Y,
                game.GraphicsDevice.Viewport.Width, game.GraphicsDevice.Viewport.Height);

            Vector2 center = new Vector2(viewPort.Width / 2, viewPort.Height / 2);
            // Centers the logo in the viewport. For example, on a 1280x720 viewport a 400x200 logo
            // gets its top-left corner at (640-200, 360-100) = (440, 260).
            logoRect = new Rectangle((int)center.X - logo.Width / 2, (int)center.Y - logo.Height / 2, logo.Width, logo.Height);

            displayText = "http://games.studio.example/";
            Vector2 textSize = font.MeasureString(displayText);
            // Centers the text horizontally and puts its top 30 pixels below the logo's bottom
            // edge.
            textPosition = new Vector2(center.X - textSize.X / 2, logoRect.Bottom + 30);

            controls = content.Load<Texture2D>(@"Content/Textures/Controller");
        }

        /// <summary>
        /// Updates the splash screen based on time elapsed
        /// </summary>
        /// <param name="gameTime">Snapshot of in-game clock</param>
        public override void Update(GameTime gameTime)
        {
            // The main transition only needs ticking while it is moving; once it is Normal it
            // stays there until Exit is called.
            if (transition.Mode == TransitionManager.TransitionMode.Entering ||
                transition.Mode == TransitionManager.TransitionMode.Exiting)
            {
                transition.Update(gameTime);
            }

            if (transition.Mode == TransitionManager.TransitionMode.Normal)
            {
                iconDisplayTimer.Update(gameTime.ElapsedGameTime);

                iconTransition.Update(gameTime);

                if (userSkipped)
                {
                    soundEffect.Dispose();
                    transition.Exit();
                    // Cleared so the skip triggers Exit only once.
                    userSkipped = false;
                }
            }
        }

        /// <summary>
        /// Draws the splash screen based on current state and game time
        /// </summary>
        /// <param name="gameTime">Snapshot of game clock</param>
        public override void Draw(GameTime gameTime)
        {
            game.SpriteBatch.Draw(logo, logoRect, new Color(Color.White, transition.Position));
            game.SpriteBatch.DrawString(font, displayText, textPosition, new Color(Color.White, transition.Position));

            if (showIcon)
            {
                // Multiplying the two positions lets the prompt fade in on its own schedule but
                // still fade out with the rest of the screen. For example, 1.0 * 0.5 gives half
                // alpha.
                Color color = new Color(Color.White, transition.Position * iconTransition.Position);
                game.SpriteBatch.DrawString(font, "Press     to Start", dismissTextPosition, color);
                game.SpriteBatch.Draw(controls, aDestination, aSource, color);
            }
        }

        /// <summary>
        /// Event handler for transition complete.
        /// </summary>
        /// <param name="sender">The transition object.</param>
        /// <param name="e">The event arguments</param>
        protected void Transition_TransitionComplete(object sender, TransitionEventArgs e)
        {
            // Normal means the fade-in has just finished, which is when the jingle starts at the
            // player's sound effect volume. Any other mode means the fade-out has finished.
            if (e.Mode == TransitionManager.TransitionMode.Normal)
            {
                soundEffect.Play(game.GameSettings.SoundEffectVolume, 0.0f, 0.0f);
            }
            else
            {
                content.Unload();
                this.Exit();
            }
        }

        /// <summary>
        /// Event handler for the A button being pressed
        /// </summary>
        /// <param name="sender">The input service object</param>
        /// <param name="e">The event arguments</param>
        protected void Input_InputDetected(object sender, EventArgs e)
        {
            userSkipped = true;
            // After the first press, later presses do nothing. A new delegate for the same method
            // and target removes the handler that Initialize added.
            input.APressed -= new EventHandler(Input_InputDetected);
        }

        #endregion
    }
}
