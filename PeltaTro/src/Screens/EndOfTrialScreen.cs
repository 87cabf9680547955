/*
 * Shows a centered closing message over a background and leaves on the first A or B press.
 * Initialize wires the input events and starts the fade-in, and Update advances the
 * TransitionManager, whose Position becomes the alpha used in Draw. A press unhooks input and
 * starts the fade-out, and only when that exit transition completes does the screen call Exit. The
 * font and background come from LoadContent and must be loaded before Draw runs.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using PeltaTro.Components;
using PeltaTro.Utilities;

namespace PeltaTro.Screens
{
    public class EndOfTrialScreen : Screen
    {
        SpriteFont font;
        string text;
        Texture2D background;

        IInputService input;
        TransitionManager transition;

        public override void Initialize(OpacsGame game)
        {
            base.Initialize(game);

            text = "Didja like it? Huh? Didja?\n\nWell, there's a lot more where that came from!\n" + 
                "All you gotta do is cough up a buck\n\nThat's no so bad, really - is it?\n" +
                "Where else are you going to get this kind\nof action for a dollar these days?\n" + 
                "Not too many places, believe you me!\n\n\nPress A to go buy this AWESOME game.\nOr press B for BITCH to go back to the menu.";

            // The input service must already be registered in the game's services; without it the
            // screen could never be dismissed, so initialization fails at once.
            input = (IInputService)this.game.Services.GetService(typeof(IInputService));
            if (input == null)
                throw new InvalidOperationException("The input service is invalid");

            // Both buttons share one handler, so either press has the same effect.
            input.BPressed += new EventHandler(Input_InputReceived);
            input.APressed += new EventHandler(Input_InputReceived);

            transition = new TransitionManager();
            transition.EnterDuration = TimeSpan.FromSeconds(0.5d);
            transition.ExitDuration = TimeSpan.FromSeconds(0.5d);
            transition.TransitionComplete += new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);

            transition.Enter();
        }

        public override void LoadContent()
        {
            font = content.Load<SpriteFont>(@"Content/Fonts/MenuFont");
            background = content.Load<Texture2D>(@"Content/Textures/Background");
        }

        public override void Update(GameTime gameTime)
        {
            transition.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            Vector2 textSize = font.MeasureString(text);
            Vector2 screenSize = new Vector2(game.ScreenRectangle.Width, game.ScreenRectangle.Height);
            // Centers the whole multi-line block: MeasureString covers every line, so (screen -
            // text) / 2 leaves equal margins on both sides.
            Vector2 textPos = new Vector2((screenSize.X - textSize.X) / 2, (screenSize.Y - textSize.Y) / 2);
            Color c = new Color(Color.White, transition.Position);

            game.SpriteBatch.Draw(background, Vector2.Zero, c);
            game.SpriteBatch.DrawString(font, text, textPos, c);
        }

        protected void Input_InputReceived(object sender, EventArgs e)
        {
            // Unhooking both before starting the exit keeps a second press during the fade-out
            // from reaching this handler again.
            input.BPressed -= new EventHandler(Input_InputReceived);
            input.APressed -= new EventHandler(Input_InputReceived);
            transition.Exit();
        }

        private void Transition_TransitionComplete(object sender, TransitionEventArgs e)
        {
            // Enter completions are ignored; only the end of the fade-out removes the screen.
            if (e.Mode == TransitionManager.TransitionMode.Exit)
                Exit();
        }
    }
}
