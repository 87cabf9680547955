/*
 * Shows a lore message inside a framed panel over a darkened full-screen layer, optionally with a
 * controller-button picture, and closes when A or B is pressed. Callers set LoreText, and
 * optionally LoreSymbol, IsDeathLore and IsTimeout, before Initialize, which splits the text into
 * trimmed lines, measures them and lays out the frame; LoadContent picks the symbol's source
 * rectangle. Draw fades everything with the TransitionManager's Position, and the screen exits
 * only after the fade-out completes, at which point it unhooks its input handlers.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using PeltaTro.Components;
using PeltaTro.Utilities;
using OpacsData;

namespace PeltaTro.Screens
{
    public class LoreScreen : Screen
    {
        SpriteFont font;
        Texture2D loreFrame;
        Texture2D black;

        Texture2D symbols;
        /// <summary>
        /// Stays null unless LoadContent recognises the symbol name; Draw skips the symbol while it
        /// is null.
        /// </summary>
        Rectangle? symbolSrc = null;

        TransitionManager transition;
        IInputService input;

        string loreText;
        string[] loreData;
        LoreSymbol loreSymbol;
        Vector2[] sizes;

        /// <summary>
        /// Death lore draws its lines in red instead of green and never shows the symbol.
        /// </summary>
        bool isDeathLore = false;

        Random random = new Random();
        /// <summary>
        /// When IsTimeout is set, Initialize replaces LoreText with one of these, picked at random.
        /// </summary>
        string[] timeoutLore = new string[] { "You will need to move more quickly than that Opac!", 
            "Find a faster route Opac.  Time is short!", 
            "Now is not the time for clumbsiness.  You must reach Maya soon!" };

        #region Rectangles
        Rectangle frameRect;

        Rectangle nRectDest, nRectSrc;
        Rectangle sRectDest, sRectSrc;
        Rectangle eRectDest, eRectSrc;
        Rectangle wRectDest, wRectSrc;

        Rectangle nwRectDest, nwRectSrc;
        Rectangle neRectDest, neRectSrc;
        Rectangle swRectDest, swRectSrc;
        Rectangle seRectDest, seRectSrc;
        #endregion

        public string LoreText
        {
            get { return loreText; }
            set { loreText = value; }
        }

        public LoreSymbol LoreSymbol
        {
            get { return loreSymbol; }
            set { loreSymbol = value; }
        }

        public bool IsDeathLore
        {
            get { return isDeathLore; }
            set { isDeathLore = value; }
        }

        public bool IsTimeout { get; set; }

        /// <summary>
        /// Builds all frame geometry from the measured text. The frame is at least two corner
        /// pieces wide and tall (263 + 263 = 526 by 181 + 181 = 362), grows to the text's size if
        /// larger, and is centered on screen; for instance, on a 1280-wide screen a 526-wide frame
        /// starts at x = 377. Needs font and game to be set, since it measures loreText and reads
        /// the screen rectangle.
        /// </summary>
        private void InitializeRectangles() {
            neRectSrc = new Rectangle(1088, 362, 263, 181);
            nwRectSrc = new Rectangle(1351, 0, 263, 181);

            seRectSrc = new Rectangle(1088, 0, 263, 181);
            swRectSrc = new Rectangle(1088, 181, 263, 181);

            nRectSrc = new Rectangle(1351, 191, 5, 20);
            eRectSrc = new Rectangle(1351, 181, 20, 5);
            wRectSrc = new Rectangle(1351, 186, 20, 5);
            sRectSrc = new Rectangle(1356, 191, 5, 20);

            int w = nwRectSrc.Width + neRectSrc.Width;
            int h = nwRectSrc.Height + swRectSrc.Height;
            Vector2 size = font.MeasureString(loreText);
            int width = (int)(size.X > w ? size.X : w);
            int height = (int)(size.Y > h ? size.Y : h);

            frameRect = new Rectangle((game.ScreenRectangle.Width - width) / 2, (game.ScreenRectangle.Height - height) / 2, width, height);

            // The four edge strips sit just outside the frame and stretch along its full side, so
            // a 5x20 or 20x5 source piece is scaled to any frame size.
            nRectDest = new Rectangle(frameRect.Left, frameRect.Top - nRectSrc.Height, frameRect.Width, nRectSrc.Height);
            sRectDest = new Rectangle(frameRect.Left, frameRect.Bottom, frameRect.Width, sRectSrc.Height);
            wRectDest = new Rectangle(frameRect.Left - wRectSrc.Width, frameRect.Top, wRectSrc.Width, frameRect.Height);
            eRectDest = new Rectangle(frameRect.Right, frameRect.Top, eRectSrc.Width, frameRect.Height);

            // Corners keep their source size and are pulled 18 pixels outward past the frame's
            // corners so they overlap the edge strips.
            nwRectDest = new Rectangle(frameRect.Left - 18, frameRect.Top - 18, nwRectSrc.Width, nwRectSrc.Height);
            neRectDest = new Rectangle(frameRect.Right - neRectSrc.Width + 18, frameRect.Top - 18, neRectSrc.Width, neRectSrc.Height);
            swRectDest = new Rectangle(frameRect.Left - 18, frameRect.Bottom - swRectSrc.Height + 18, swRectSrc.Width, swRectSrc.Height);
            seRectDest = new Rectangle(frameRect.Right - seRectSrc.Width + 18, frameRect.Bottom - swRectSrc.Height + 18, seRectSrc.Width, seRectSrc.Height);
        }

        public override void Initialize(OpacsGame game)
        {
            // Cannot initialize without a set value of LoreText
            if (String.IsNullOrEmpty(loreText))
                throw new InvalidOperationException("Must set lore text before calling initialize");

            base.Initialize(game);
            transition = new TransitionManager();
            transition.EnterDuration = TimeSpan.FromSeconds(0.5d);
            transition.ExitDuration = TimeSpan.FromSeconds(0.5d);
            transition.TransitionComplete += new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);

            input = (IInputService)this.game.Services.GetService(typeof(IInputService));
            if (input == null)
                throw new InvalidOperationException("Input must be initialized and added to the game services");

            input.BPressed += new EventHandler(Input_BPressed);
            input.APressed += new EventHandler(Input_APressed);

            // The emptiness check above still runs first, so a timeout screen also needs some
            // LoreText set even though it is replaced here.
            if (IsTimeout)
                loreText = timeoutLore[random.Next(0, timeoutLore.Length)];

            // Splits on newline only; Trim then strips any trailing carriage return or spaces.
            // Empty lines are kept and still take a 30-pixel slot when drawn.
            loreData = loreText.Split("\n".ToCharArray());
            sizes = new Vector2[loreData.Length];

            for (int i = 0; i < loreData.Length; i++)
            {
                loreData[i] = loreData[i].Trim();
                // font comes from LoadContent, so it must already be loaded when Initialize
                // measures lines here and in InitializeRectangles.
                sizes[i] = font.MeasureString(loreData[i]);
            }
            InitializeRectangles();
        }

        public override void LoadContent()
        {
            font = content.Load<SpriteFont>(@"Content/Fonts/LabelFont");
            black = content.Load<Texture2D>(@"Content/Textures/Black");
            loreFrame = content.Load<Texture2D>(@"Content/Textures/LoreFrame");

            // The controller texture is loaded only when a symbol is set; a name outside the four
            // cases below leaves symbolSrc null.
            if (loreSymbol != null)
            {
                symbols = content.Load<Texture2D>(@"Content/Textures/Controller");
                switch (loreSymbol.Symbol)
                {
                    case "Start":
                        symbolSrc = new Rectangle(241, 186, 86, 78);
                        break;
                    case "RJ":
                        symbolSrc = new Rectangle(0, 184, 153, 160);
                        break;
                    case "LT":
                        symbolSrc = new Rectangle(404, 0, 88, 169);
                        break;
                    case "Y":
                        symbolSrc = new Rectangle(241, 343, 80, 80);
                        break;

                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            Color c = new Color(Color.White, transition.Position);
            // The full-screen backdrop is drawn at half the transition's opacity, while the frame
            // and text use the full value.
            Color cBlack = new Color(Color.White, transition.Position * 0.5f);

            game.SpriteBatch.Draw(black, game.ScreenRectangle, null, cBlack);
            // The frame interior uses frameRect as both destination and source, so it shows the
            // same region of the texture that it covers on screen, unscaled.
            game.SpriteBatch.Draw(loreFrame, frameRect, frameRect, c); // Sides
            game.SpriteBatch.Draw(loreFrame, nRectDest, nRectSrc, c);
            game.SpriteBatch.Draw(loreFrame, sRectDest, sRectSrc, c);
            game.SpriteBatch.Draw(loreFrame, wRectDest, wRectSrc, c);
            game.SpriteBatch.Draw(loreFrame, eRectDest, eRectSrc, c);

            game.SpriteBatch.Draw(loreFrame, nwRectDest, nwRectSrc, c); // Corners
            game.SpriteBatch.Draw(loreFrame, neRectDest, neRectSrc, c);
            game.SpriteBatch.Draw(loreFrame, swRectDest, swRectSrc, c);
            game.SpriteBatch.Draw(loreFrame, seRectDest, seRectSrc, c);

            // Lines are 30 pixels apart and the block is centered vertically: with 3 lines yoffset
            // starts at 45 (integer division), so the lines sit 45 px above, 15 px above and 15 px
            // below center, each also centered horizontally on its own measured width.
            float yoffset = loreData.Length * 30 / 2;
            Color colorLines = Color.Green;

            if (isDeathLore)
                colorLines = Color.Red;

            Color colorLinesAlpha = new Color(colorLines, transition.Position);

            for (int i = 0; i < loreData.Length; i++)
            {
                float xPos = (game.ScreenRectangle.Width - sizes[i].X) / 2;
                float yPos = (game.ScreenRectangle.Height - sizes[i].Y) / 2 - yoffset;

                Vector2 point = new Vector2(xPos, yPos);
                yoffset -= 30;
                game.SpriteBatch.DrawString(font, loreData[i], point, colorLinesAlpha,0,Vector2.Zero, 1, SpriteEffects.None, 0);
            }

            // The symbol is drawn at the position and scale the LoreSymbol supplies, with the same
            // fade as the rest.
            if (!isDeathLore)
            {
                if (symbolSrc != null)
                    game.SpriteBatch.Draw(symbols, loreSymbol.Position, symbolSrc,
                        new Color(Color.White, transition.Position), 0, Vector2.Zero, loreSymbol.Scale,
                        SpriteEffects.None, 0);
            }
        }

        public override void Update(GameTime gameTime)
        {
            transition.Update(gameTime);
        }

        private void Transition_TransitionComplete(object sender, TransitionEventArgs e)
        {
            // Only the exit transition's completion closes the screen; finishing the fade-in does
            // nothing.
            if (e.Mode == TransitionManager.TransitionMode.Exit)
            {
                input.BPressed -= new EventHandler(Input_BPressed);
                input.APressed -= new EventHandler(Input_APressed);
                Exit();
            }
        }

        /// <summary>
        /// A and B both just dismiss; the handlers are removed once the screen has faded out.
        /// </summary>
        private void Input_BPressed(object sender, EventArgs e)
        {
            transition.Exit();
        }

        private void Input_APressed(object sender, EventArgs e)
        {
            transition.Exit();
        }
    }
}
