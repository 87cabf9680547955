/*
 * Scrolls a block of credits text upward over a background and fades both in and out with a
 * transition manager. Initialize builds the text, subscribes to four input buttons, starts the
 * enter transition and starts music. Update advances the transition and moves the text 0.75 pixels
 * up per call, wrapping it back below the screen. The first press of any of those buttons
 * unsubscribes all four and starts the exit transition. When that exit completes, the screen
 * switches music and raises ScreenDied through Exit.
 */
#region Using directives
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using PeltaTro.Utilities;
using PeltaTro.Components;
#endregion

namespace PeltaTro.Screens
{
    /// <summary>
    /// This screen implements the credits screen.
    /// </summary>
    public class CreditsScreen : Screen
    {
        private SpriteFont creditsFont;
        private Vector2 position;
        /// <summary>
        /// Subtracted from the position on every Update, moving the text up 0.75 pixels per call.
        /// </summary>
        private Vector2 scrollVector = new Vector2(0, 0.75f);
        private String creditsText;
        private Texture2D background;

        private IInputService input;
        private TransitionManager transition;

        /// <summary>
        /// Initialize this screen.
        /// </summary>
        public override void Initialize(OpacsGame game)
        {
            // The base call stores the game, creates this screen's content manager and runs
            // LoadContent, so the font and background are loaded before the rest of this method.
            base.Initialize(game);

            creditsText = "Special thanks to:\n\n" +
                  " > The XNA MVPs,\n" +
                  " > The Indiegamer Forums, and \n" +
                  " > Press A to Continue Forums.\n" +
                  "\n" +
                  "\n" +
                  "\n" +
                  "\n" +
                  "\n" +
                  "Executive Producer & Director: Dana Whitfield \n" +
                  "\n" +
                  "\n" +
                  "Software Lead: Lee Harmon\n" +
                  "\n" +
                  "\n" +
                  "Animation & Character Artwork: Robin Castell\n" +
                  "\n" +
                  "\n" +
                  "Level & Tile Artwork: Jordan Pike\n" +
                  "\n" +
                  "\n" +
                  "Box Art & Concept Art: Morgan Tate\n" +
                  "\n" +
                  "\n" +
                  "Soundtrack: Dana Whitfield\n" +
                  "\n" +
                  "\n" +
                  "Lead Playtester: Lee Harmon, Jr.\n" +
                  "\n" +
                  "\n" +
                  "Testers:\n" +
                  "Casey Lund\n" +
                  "Taylor Quinn\n" +
                  "\n";

            // The text starts just below the visible area.
            position = new Vector2(200, 730);

            input = (IInputService)game.Services.GetService(typeof(IInputService));

            if (input == null)
            {
                throw new InvalidOperationException
                    ("The input service is invalid");
            }

            // All four buttons share one handler, and that handler detaches all four so a second
            // press cannot restart the exit.
            input.APressed += new EventHandler(Input_InputReceived);
            input.BPressed += new EventHandler(Input_InputReceived);
            input.XPressed += new EventHandler(Input_InputReceived);
            input.StartPressed += new EventHandler(Input_InputReceived);

            // The enter and exit fades each last half a second; only the exit's completion closes
            // the screen.
            transition = new TransitionManager();
            transition.EnterDuration = TimeSpan.FromSeconds(0.5);
            transition.ExitDuration = TimeSpan.FromSeconds(0.5);
            transition.TransitionComplete +=
                new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);

            // Show the transition manager
            transition.Enter();

            // Start Playing Some Music!
            game.PlaySong(OpacsGame.OpacMusic7);
        }

        /// <summary>
        /// Load content necessary for this screen.
        /// </summary>
        public override void LoadContent()
        {
            // The paths include the Content folder because this screen's own ContentManager is
            // built from the services without a root directory.
            creditsFont = content.Load<SpriteFont>("Content/Fonts/CreditsFont");
            background = content.Load<Texture2D>("Content/Textures/Background");
        }

        /// <summary>
        /// Update this screen.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            transition.Update(gameTime);

            position -= scrollVector;

            // Wraps once the text has moved far enough up. From 730 down to -1270 is 2000 pixels,
            // or about 2667 updates at 0.75; each later pass starts from 740 and takes 2680
            // updates.
            if (position.Y <= -1270)
            {
                position.Y = 740;
            }
        }

        /// <summary>
        /// Draw this screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // The transition position drives alpha, so background and text fade together during
            // entry and exit.
            Color bgColor = new Color(Color.White, transition.Position);

            game.SpriteBatch.Draw(background, Vector2.Zero, bgColor);

            game.SpriteBatch.DrawString(creditsFont, creditsText, position, bgColor);
        }

        /// <summary>
        /// Detect input and start leaving the credits screen.
        /// </summary>
        protected void Input_InputReceived(object sender, EventArgs e)
        {
            // Prevent this handler from being called twice
            input.APressed -= new EventHandler(Input_InputReceived);
            // Removing a newly created delegate works because delegates compare equal by target
            // and method, so each subscription added in Initialize is removed.
            input.BPressed -= new EventHandler(Input_InputReceived);
            input.XPressed -= new EventHandler(Input_InputReceived);
            input.StartPressed -= new EventHandler(Input_InputReceived);

            // Moves us on to the next screen
            transition.Exit();
        }

        /// <summary>
        /// Handle the TransitionComplete event.
        /// </summary>
        private void Transition_TransitionComplete(
            object sender, TransitionEventArgs e)
        {
            // Check if this is the enter or exit of the screen. If the
            // screen is entering, we don't want to move to the next screen.
            if (e.Mode == TransitionManager.TransitionMode.Exit)
            {
                // Start Music
                game.PlaySong(OpacsGame.OpacMusic1);

                // Kill screen
                Exit();
            }
        }
    }
}
