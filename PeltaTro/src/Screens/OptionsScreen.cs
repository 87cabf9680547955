/*
 * Lets the player adjust music and sound-effect volume on a two-row menu and either keep or
 * discard the changes. Initialize copies both volumes from GameSettings into local fields and
 * hooks six input events; up and down move the highlighted row, left and right change that row's
 * value in steps of 0.1 within 0 to 1. A commits the local values to GameSettings and the
 * MediaPlayer, B leaves them untouched, and both unhook every handler and start the fade-out, with
 * Exit called once it completes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using PeltaTro.Utilities;
using PeltaTro.Components;

namespace PeltaTro.Screens
{
    public class OptionsScreen : Screen
    {
        Texture2D background;
        Texture2D buttons;
        SpriteFont menuFont;
        /// <summary>
        /// 0 selects the music row and 1 the sound-effect row; PushUp and PushDown wrap between
        /// them.
        /// </summary>
        int currentSelection = 0;
        IInputService input;
        TransitionManager transition;

        Rectangle buttonRect1 = new Rectangle(128, 572, 76, 76);
        Rectangle buttonRect2 = new Rectangle(1086, 572, 76, 76);
        Rectangle buttonSrc1 = new Rectangle(155, 357, 76, 76);
        Rectangle buttonSrc2 = new Rectangle(326, 268, 76, 76);

        /// <summary>
        /// Working copies edited by the menu; GameSettings only changes when A is pressed.
        /// </summary>
        float MusicVolume;
        float SoundEffectVolume;

        public override void Initialize(OpacsGame game)
        {
            base.Initialize(game);
            input = (IInputService)game.Services.GetService(typeof(IInputService));
            if (input == null)
                throw new NullReferenceException("input");

            transition = new TransitionManager();
            transition.TransitionComplete += new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);
            transition.Enter();

            input.APressed += new EventHandler(Input_APressed);
            input.BPressed += new EventHandler(Input_BPressed);
            input.PushDown += new EventHandler(Input_PushDown);
            input.PushUp += new EventHandler(Input_PushUp);
            input.PushRight += new EventHandler(Input_PushRight);
            input.PushLeft += new EventHandler(Input_PushLeft);

            MusicVolume = game.GameSettings.MusicVolume;
            SoundEffectVolume = game.GameSettings.SoundEffectVolume;
        }

        public override void LoadContent()
        {
            background = content.Load<Texture2D>(@"Content/Textures/Background");
            buttons = content.Load<Texture2D>(@"Content/Textures/Controller");
            menuFont = content.Load<SpriteFont>(@"Content/Fonts/MenuFont");
        }

        public override void Update(GameTime gameTime)
        {
            transition.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // Volumes are shown as whole steps: 0.6 becomes 6 and 1 becomes 10.
            string musicVol = string.Format("{0}", Math.Round(MusicVolume * 10));
            string sfVol = string.Format("{0}", Math.Round(SoundEffectVolume * 10));

            Color c = new Color(Color.White, transition.Alpha);

            game.SpriteBatch.Draw(background, game.ScreenRectangle, c);
            Color d = Color.White;
            // The highlighted row is drawn in yellow, the other in white.
            if (currentSelection == 0)
                d = Color.Yellow;
            game.SpriteBatch.DrawString(menuFont, "Music Volume", new Vector2(325, 175), d);
            game.SpriteBatch.DrawString(menuFont, musicVol, new Vector2(875, 175), d);

            d = Color.White;
            if (currentSelection == 1)
                d = Color.Yellow;

            game.SpriteBatch.DrawString(menuFont, "Sound Effect Volume", new Vector2(325, 275), d);
            game.SpriteBatch.DrawString(menuFont, sfVol, new Vector2(875, 275), d);

            // Two controller-button pictures sit beside the Accept and Cancel labels at fixed
            // screen positions.
            game.SpriteBatch.Draw(buttons, buttonRect1, buttonSrc1, c);
            game.SpriteBatch.Draw(buttons, buttonRect2, buttonSrc2, c);

            game.SpriteBatch.DrawString(menuFont, "Accept", new Vector2(238, 588), Color.Yellow);
            game.SpriteBatch.DrawString(menuFont, "Cancel", new Vector2(916, 588), Color.Yellow);
            
        }

        private void Input_PushLeft(object sender, EventArgs e)
        {
            switch (currentSelection)
            {
                case 0:
                    // Subtracting 0.1 in float can leave a tiny error, so after clamping at 0 the
                    // value is rounded back to one decimal, e.g. 0.7 minus 0.1 is stored as 0.6.
                    MusicVolume -= 0.1f;
                    if (MusicVolume < 0)
                        MusicVolume = 0f;

                    MusicVolume = (float)Math.Round(MusicVolume, 1);
                    break;
                case 1:
                    SoundEffectVolume -= 0.1f;
                    if (SoundEffectVolume < 0)
                        SoundEffectVolume = 0f;
                    SoundEffectVolume = (float)Math.Round(SoundEffectVolume, 1);
                    break;
            }
        }

        private void Input_PushRight(object sender, EventArgs e)
        {
            switch (currentSelection)
            {
                case 0:
                    // Clamped at 1; small float error from the 0.1 steps does not show on screen
                    // because Draw rounds volume * 10.
                    MusicVolume += 0.1f;
                    if (MusicVolume > 1f)
                        MusicVolume = 1f;
                    break;
                case 1:
                    SoundEffectVolume += 0.1f;
                    if (SoundEffectVolume > 1f)
                        SoundEffectVolume = 1f;
                    break;
            }
        }

        private void Input_PushUp(object sender, EventArgs e)
        {
            // Wraps from the top row to the bottom one; with two rows, up from 0 lands on 1.
            currentSelection--;
            if (currentSelection < 0)
                currentSelection = 1;
        }


        private void Input_PushDown(object sender, EventArgs e)
        {
            // Down from the last row wraps back to row 0.
            currentSelection++;
            if (currentSelection > 1)
                currentSelection = 0;
        }

        private void Input_BPressed(object sender, EventArgs e)
        {
            // Cancel: every handler is unhooked first so no further presses change the values or
            // reach the exit again during the fade-out, and the edited volumes are simply dropped.
            input.APressed -= new EventHandler(Input_APressed);
            input.BPressed -= new EventHandler(Input_BPressed);
            input.PushDown -= new EventHandler(Input_PushDown);
            input.PushUp -= new EventHandler(Input_PushUp);
            input.PushRight -= new EventHandler(Input_PushRight);
            input.PushLeft -= new EventHandler(Input_PushLeft);
            transition.Exit();
        }

        private void Input_APressed(object sender, EventArgs e)
        {
            input.APressed -= new EventHandler(Input_APressed);
            input.BPressed -= new EventHandler(Input_BPressed);
            input.PushDown -= new EventHandler(Input_PushDown);
            input.PushUp -= new EventHandler(Input_PushUp);
            input.PushRight -= new EventHandler(Input_PushRight);
            input.PushLeft -= new EventHandler(Input_PushLeft);
            // Only music volume is applied immediately through MediaPlayer; the sound-effect value
            // is just stored in GameSettings here.
            game.GameSettings.MusicVolume = MusicVolume;
            game.GameSettings.SoundEffectVolume = SoundEffectVolume;
            MediaPlayer.Volume = game.GameSettings.MusicVolume;
            transition.Exit();
        }

        private void Transition_TransitionComplete(object sender, TransitionEventArgs e)
        {
            // Enter completions are ignored; the screen leaves only after the fade-out.
            if (e.Mode == TransitionManager.TransitionMode.Exit)
                Exit();
        }
    }
}
