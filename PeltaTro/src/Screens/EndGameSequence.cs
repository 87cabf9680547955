/*
 * Shows the ending screen: a still image with the story and the player's totals scrolling upward
 * over it in yellow. Initialize starts a 44-second countdown, hooks A, B and Back on the input
 * service, fills in the text from the player service and starts a fade-in. Either the countdown
 * ending or one of those buttons starts the fade-out. Only when the transition reports NotVisible
 * are the input handlers removed and the screen exited.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PeltaTro.Components;
using PeltaTro.Utilities;

using Input = Microsoft.Xna.Framework.Input;

namespace PeltaTro.Screens
{
    /// <summary>
    /// In this screen, the ending story scrolls over the end image together
    /// with the player's statistics.
    /// </summary>
    public class EndGameSequence : Screen
    {
        #region Fields

        // Services
        private IInputService input;

        // Timers
        private Countdown timer;
        /// <summary>
        /// Fade manager. Its Alpha tints both the image and the text, and its completion event ends
        /// the screen.
        /// </summary>
        private TransitionManager transition = new TransitionManager();

        // Fonts
        private SpriteFont font;

        // Textures
        private Texture2D endGameImage;

        // Positions
        private Vector2 position;

        /// <summary>
        /// Format template: {0}, {1} and {2} take the play time, fail count and root count. Any
        /// other literal brace would have to be doubled for string.Format.
        /// </summary>
        private string textTemplate =
            "And so, Opac, reaches the surface\n" +
            "with some hope of finding Maya\n" +
            "and delivering his message. The\n" +
            "world above advances towards a\n" +
            "breaking point. And in actuality\n" +
            "Opac's Journey has only begun.\n\n" +
            "This was not the adventure of\n" +
            "the unlikely hero. It was the \n" +
            "emergence of an already great\n" +
            "one. The question now becomes,\n" +
            "will Opac reach Maya in time? \n" +
            "And what does the message from\n" +
            "the ancestors say?\n\n" +
            "Follow the Ophidian Wars story \n" +
            "as it takes to the surface in\n\n" +
            "\"THE LEGEND OF KILFLAME\"\n\n" +
            "coming to XBLIG in 3D Glory\n" +
            "later this year!\n\n\n\n" +
            "Total Game Time: {0}\n\n" +
            "Total Number of Fails: {1}\n\n" +
            "Total Number of Roots: {2}\n\n";

        private string textFinal;

        #endregion Fields

        #region Public Methods

        /// <summary>
        /// Initializes the EndGameSequence
        /// </summary>
        /// <param name="game"></param>
        public override void Initialize(OpacsGame game)
        {
            base.Initialize(game);

            // Initialize a timer
            timer = new Countdown(TimeSpan.FromSeconds(44.0));
            timer.TimeOut += Timer_TimeOut;
            timer.Go();

            //Initialize input services
            input = (IInputService)this.game.Services.GetService(typeof(IInputService));
            // The input service is required. The player service below is cast without a null
            // check.
            if (input == null)
                throw new NullReferenceException("input");

            var player = (IPlayerService)this.game.Services.GetService(typeof(IPlayerService));

            //Add event handlers to the input service
            input.APressed += Input_InputReceived;
            // All three buttons share one handler, so any of them starts the fade-out.
            input.BPressed += Input_InputReceived;
            input.BackPressed += Input_InputReceived;

            // The text starts at (620, 760), and Update moves it up 0.7 px per call, not scaled by
            // elapsed time. At 60 updates a second, the 44-second countdown moves it 1848 px, to y
            // = -1088.
            position = new Vector2(620, 760);

            // The totals are read once here, so the scrolling text shows them as they were when
            // the screen opened.
            textFinal = string.Format(
                this.textTemplate,
                player.TimePlayed,
                player.Deaths,
                player.TotalRoots);

            this.transition.TransitionComplete += this.Transition_TransitionComplete;

            this.transition.Enter();

            this.game.PlaySong(OpacsGame.OpacMusic7);
        }

        public override void LoadContent()
        {
            endGameImage = content.Load<Texture2D>("Content/Textures/EndGameImage");
            font = content.Load<SpriteFont>("Content/Fonts/MenuFont");
        }

        public override void Update(GameTime gameTime)
        {
            // Update the timer
            timer.Update(gameTime.ElapsedGameTime);
            // Updated every frame so the alpha changes and the completion event can fire.
            this.transition.Update(gameTime);
            // A fixed step per frame, so the scroll speed follows the frame rate.
            position -= new Vector2(0, 0.7f);
        }

        public override void Draw(GameTime gameTime)
        {
            // The image and text share the transition alpha, so they fade in and out together.
            Color imageColor = new Color(
                Color.White,
                this.transition.Alpha);
            Color textColor = new Color(
                Color.Yellow,
                this.transition.Alpha);

            // Draw the endGameImage
            game.SpriteBatch.Draw(
                endGameImage,
                Vector2.Zero,
                imageColor);

            // Draw the ending text
            game.SpriteBatch.DrawString(
                font,
                textFinal,
                position,
                textColor,
                0, // rotation
                Vector2.Zero, // origin
                0.9f, // scale
                SpriteEffects.None,
                0);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// When the countdown clock times out, leave the screen.
        /// </summary>
        private void Timer_TimeOut(object sender, EventArgs e)
        {
            // Exit only starts the fade; the screen closes later, in
            // Transition_TransitionComplete.
            this.transition.Exit();
        }

        /// <summary>
        /// If A, B or Back is pressed, leave the screen.
        /// </summary>
        private void Input_InputReceived(object sender, EventArgs e)
        {
            // Pressing again during the fade calls Exit on the transition again; what that does is
            // up to TransitionManager.
            this.transition.Exit();
        }

        public void Transition_TransitionComplete(
            object sender,
            TransitionEventArgs e)
        {
            // Other modes are ignored; only a transition that ends NotVisible closes the screen.
            if (e.Mode == TransitionManager.TransitionMode.NotVisible)
            {
                // The handlers are removed before exiting, so a later A, B or Back press no longer
                // calls into this finished screen.
                input.APressed -= this.Input_InputReceived;
                input.BPressed -= this.Input_InputReceived;
                input.BackPressed -= this.Input_InputReceived;

                this.Exit();
            }
        }

        #endregion Private Methods
    }
}
