/*
 * Shows a centered, framed message over a dimmed screen and reports which answer the player gave.
 * Initialize looks up the input service, splits the text into trimmed lines, measures them, lays
 * out the frame and subscribes to the A and B press events. It measures with the font, so
 * LoadContent must have run and Text must be set before it. Update only advances a
 * TransitionManager, whose Position fades every drawn element in and out. A button handler stores
 * the answer and starts the out transition; when that transition completes, MessageBoxAnswered is
 * raised with the stored result and the screen exits.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PeltaTro.Components;
using PeltaTro.Screens;
using PeltaTro.Utilities;

namespace PeltaTro.Screens
{
    /// <summary>
    /// EventArgs class for MessageBoxScreen.MessageBoxAnswered event.
    /// </summary>
    public class MessageBoxEventArgs : EventArgs
    {
        /// <summary>
        /// Holds one of the Yes or No values below.
        /// </summary>
        private int result;
        public int Result
        {
            get { return result; }
        }

        /// <summary>
        /// Answer codes compared against Result. Yes is also the answer given when an OK box is
        /// acknowledged.
        /// </summary>
        public static readonly int Yes = 0, No = 1;

        public MessageBoxEventArgs(int messageResult)
        {
            result = messageResult;
        }
    }

    /// <summary>
    /// MessageBoxScreens are typically used to display recoverable error messages
    /// to the player, and to ask simple yes/no gameplay choice questions.
    /// They display custom text messages in a framed box and provide a
    /// MessageBoxAnswered event so subscribers can act on the users input.
    /// </summary>
    public class MessageBoxScreen : Screen
    {
        // Basic screen components
        private SpriteFont font;
        /// <summary>
        /// loreFrame supplies the frame's corner and edge pieces and its fill; black dims the whole
        /// screen behind the box.
        /// </summary>
        private Texture2D black, loreFrame;
        /// <summary>
        /// Drives the fade. Its Position is used as alpha in Draw, and its completion event decides
        /// when the answer is reported.
        /// </summary>
        private TransitionManager transition;

        // Arcane box rectangles
        private Rectangle frameRect, nRectDest, nRectSrc,
            sRectDest, sRectSrc, eRectDest, eRectSrc,
            wRectDest, wRectSrc, nwRectDest, nwRectSrc,
            neRectDest, neRectSrc, swRectDest, swRectSrc,
            seRectDest, seRectSrc;

        // Button aids
        private Texture2D symbols;

        // Input
        private string text;
        /// <summary>
        /// Resolved from the game's services in Initialize; this screen listens to its APressed and
        /// BPressed events.
        /// </summary>
        private IInputService input;
        /// <summary>
        /// The answer stored by the button handlers and sent with MessageBoxAnswered once the
        /// fade-out finishes. It starts at 0, the value of Yes.
        /// </summary>
        private int result;

        // Pre-measured sizes.
        private Vector2[] sizes;

        /// <summary>
        /// Text to display
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// textData holds the text split at newlines and trimmed, one entry per drawn line; sizes
        /// holds each line's measured size at the same index.
        /// </summary>
        private string[] textData;
        /// <summary>
        /// YesNo shows two prompts and accepts A or B; any other type shows a single OK prompt and
        /// accepts only B.
        /// </summary>
        private MessageBoxType type;

        // Event raised when one of the message box buttons is selected.
        public event EventHandler<MessageBoxEventArgs> MessageBoxAnswered;

        /// <summary>
        /// Construct a message box of the given type.
        /// </summary>
        public MessageBoxScreen(MessageBoxType type)
        {
            this.type = type;
        }

        /// <summary>
        /// Create the rectangles for drawing.
        /// </summary>
        private void InitializeRectangles()
        {
            // Intialize specialized corner source rectangles.
            neRectSrc = new Rectangle(1088, 362, 263, 181);
            // Each corner piece is 263 by 181, while the edge strips are 5 or 20 pixels thick. The
            // edges are stretched along the frame and the corners are drawn at their own size.
            nwRectSrc = new Rectangle(1351, 0, 263, 181);
            seRectSrc = new Rectangle(1088, 0, 263, 181);
            swRectSrc = new Rectangle(1088, 181, 263, 181);
            // Initialize general purpose source rectangles.
            nRectSrc = new Rectangle(1351, 191, 5, 20);
            eRectSrc = new Rectangle(1351, 181, 20, 5);
            wRectSrc = new Rectangle(1351, 186, 20, 5);
            sRectSrc = new Rectangle(1356, 191, 5, 20);

            // Calculate the dimensions of the box.
            int width = nwRectSrc.Width + neRectSrc.Width;
            // Two corners side by side set the minimum box: 263 + 263 = 526 wide and 181 + 181 =
            // 362 high. The whole text, measured as one block, widens or heightens the box only
            // when it is larger, so short messages still get full corners.
            int height = nwRectSrc.Height + swRectSrc.Height;
            Vector2 textSize = font.MeasureString(text);
            // When the text is the larger value, its measured size is truncated to whole pixels.
            int wt = textSize.X > width ? (int)textSize.X : width;
            int ht = textSize.Y > height ? (int)textSize.Y : height;

            // Initialize rectangles.
            frameRect = new Rectangle(
                (game.ScreenRectangle.Width - wt) / 2,
                (game.ScreenRectangle.Height - ht) / 2,
                wt, ht);
            // The frame is centered on screen. On a 1280 by 720 screen the minimum box sits at
            // (377, 179), since (1280 - 526) / 2 = 377 and (720 - 362) / 2 = 179. The edge strips
            // sit just outside frameRect and are stretched along its full width or height.
            nRectDest = new Rectangle(
                frameRect.Left, frameRect.Top - nRectSrc.Height,
                frameRect.Width, nRectSrc.Height);
            sRectDest = new Rectangle(
                frameRect.Left, frameRect.Bottom,
                frameRect.Width, sRectSrc.Height);
            wRectDest = new Rectangle(
                frameRect.Left - wRectSrc.Width, frameRect.Top,
                wRectSrc.Width, frameRect.Height);
            eRectDest = new Rectangle(
                frameRect.Right, frameRect.Top,
                eRectSrc.Width, frameRect.Height);
            // Corners are drawn at full size and shifted 18 pixels outward past the frame's
            // corner, so they overlap both the frame and the ends of its edge strips.
            nwRectDest = new Rectangle(
                frameRect.Left - 18, frameRect.Top - 18,
                nwRectSrc.Width, nwRectSrc.Height);
            neRectDest = new Rectangle(
                frameRect.Right - neRectSrc.Width + 18, frameRect.Top - 18,
                neRectSrc.Width, neRectSrc.Height);
            swRectDest = new Rectangle(
                frameRect.Left - 18, frameRect.Bottom - swRectSrc.Height + 18,
                swRectSrc.Width, swRectSrc.Height);
            seRectDest = new Rectangle(
                frameRect.Right - seRectSrc.Width + 18, frameRect.Bottom - swRectSrc.Height + 18,
                seRectSrc.Width, seRectSrc.Height);
        }

        #region Initialization
        /// <summary>
        /// Get the input service and prepare the text and frame.
        /// </summary>
        /// <param name="game">The game instance for which to intialize.</param>
        public override void Initialize(OpacsGame game)
        {
            base.Initialize(game);

            // Throws if no IInputService is registered, since every answer arrives through its
            // events.
            input = (IInputService)this.game.Services.
                GetService(typeof(IInputService));
            if (input == null)
                throw new NullReferenceException("IInputService");

            // Initialize the transition.
            transition = new TransitionManager();
            // Only the completion of the out transition is acted on, in
            // Transition_TransitionComplete.
            transition.TransitionComplete +=
                new EventHandler<TransitionEventArgs>(Transition_TransitionComplete);

            // Preproces the text data.
            textData = text.Split("\n".ToCharArray());
            // Splitting on newline alone keeps any carriage return, which the Trim below removes
            // along with surrounding spaces. Each line is measured once here instead of on every
            // Draw.
            sizes = new Vector2[textData.Length];
            for (int i = 0; i < textData.Length; i++)
            {
                textData[i] = textData[i].Trim();
                sizes[i] = font.MeasureString(textData[i]);
            }

            // Preproces the drawing rectangles.
            InitializeRectangles();

            // Get input functions.
            input.APressed += new EventHandler(Input_APressed);
            // Both handlers are always attached; what each one does depends on type.
            input.BPressed += new EventHandler(Input_BPressed);
        }

        /// <summary>
        /// Load content for this screen using the CTOR supplied services.
        /// </summary>
        public override void LoadContent()
        {
            // Initialize measures text with this font, so loading must come first.
            font = content.Load<SpriteFont>("Content/Fonts/LabelFont");
            black = content.Load<Texture2D>("Content/Textures/Black");
            loreFrame = content.Load<Texture2D>("Content/Textures/LoreFrame");
            symbols = content.Load<Texture2D>("Content/Textures/Controller");
        }
        #endregion

        #region Update and Draw

        /// <summary>
        /// Update the transition.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Only the fade advances here; answers arrive through the input events, not by
            // polling.
            transition.Update(gameTime);
        }

        /// <summary>
        /// Draw the message box.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Setup colors.
            Color wcolor = new Color(Color.White, transition.Position),
                bcolor = new Color(Color.White, transition.Position * 0.5f);

            // Draw shading background.
            game.SpriteBatch.Draw(black, game.ScreenRectangle,
                null, bcolor);

            // Draw box fill.
            game.SpriteBatch.Draw(loreFrame, frameRect, frameRect, wcolor);

            // Draw the sides and corners of the frame.
            game.SpriteBatch.Draw(loreFrame, nRectDest, nRectSrc, wcolor);
            game.SpriteBatch.Draw(loreFrame, sRectDest, sRectSrc, wcolor);
            game.SpriteBatch.Draw(loreFrame, wRectDest, wRectSrc, wcolor);
            game.SpriteBatch.Draw(loreFrame, eRectDest, eRectSrc, wcolor);
            // Corners are drawn after the edges, so they cover the strips where the two overlap.
            game.SpriteBatch.Draw(loreFrame, nwRectDest, nwRectSrc, wcolor);
            game.SpriteBatch.Draw(loreFrame, neRectDest, neRectSrc, wcolor);
            game.SpriteBatch.Draw(loreFrame, swRectDest, swRectSrc, wcolor);
            game.SpriteBatch.Draw(loreFrame, seRectDest, seRectSrc, wcolor);

            // Draw text.
            float height = textData.Length * 30 / 2;
            // textColor is used for the message and the labels, and fontColor tints the button
            // icons; both fade with the transition.
            Color textColor = new Color(Color.Green, transition.Position),
                fontColor = new Color(Color.White, transition.Position);
            for (int i = 0; i < textData.Length; i++)
            {
                // Each line is centered horizontally on its own width. Vertically it sits at the
                // screen center minus height, and height drops by 30 for each line. For 3 lines
                // the offsets are -45, -15 and +15, so the lines are 30 pixels apart around the
                // center.
                float x = (game.ScreenRectangle.Width - sizes[i].X) / 2,
                    y = (game.ScreenRectangle.Height - sizes[i].Y) / 2 - height;
                Vector2 position = new Vector2(x, y);
                height -= 30;
                game.SpriteBatch.DrawString(font, textData[i],
                    position, textColor);
            }

            
            // Draw button prompts.
            Rectangle xRect = new Rectangle(152, 355, 80, 80),
                xBounds = new Rectangle(frameRect.Left + 100,
                    frameRect.Bottom - 100, 50, 50);
            // Labels sit 70 pixels right of their 50 by 50 icon's left edge and 7 pixels down. The
            // first prompt is 100 pixels in from the frame's left and the second 210 in from its
            // right, both 100 above the bottom.
            Vector2 xPos = new Vector2(xBounds.Left + 70,
                xBounds.Top + 7);
            Rectangle bRect = new Rectangle(324, 267, 80, 80),
                bBounds = new Rectangle(frameRect.Right - 210,
                    frameRect.Bottom - 100, 50, 50);
            Vector2 bPos = new Vector2(bBounds.Left + 70,
                bBounds.Top + 7);
            // A YesNo box pairs the xRect icon with YES and the bRect icon with NO.
            if (type == MessageBoxType.YesNo)
            {
                game.SpriteBatch.Draw(symbols, xBounds, xRect,
                    fontColor);
                game.SpriteBatch.DrawString(font, "YES", xPos, textColor);
                game.SpriteBatch.Draw(symbols, bBounds, bRect,
                    fontColor);
                game.SpriteBatch.DrawString(font, "NO", bPos, textColor);
            }
            else
            {
                // An OK box draws the bRect icon at the left prompt position, matching
                // Input_BPressed as the only handler that answers this type.
                game.SpriteBatch.Draw(symbols, xBounds, bRect,
                    fontColor);
                game.SpriteBatch.DrawString(font, "OK", xPos, textColor);
            }
        }
        #endregion

        #region Handle input

        private void Input_BPressed(object sender, EventArgs e)
        {
            // B answers No in a YesNo box; in any other type it acknowledges with Yes.
            if (type == MessageBoxType.YesNo)
            {
                result = MessageBoxEventArgs.No;
                transition.Exit();
            }
            else
            {
                result = MessageBoxEventArgs.Yes;
                transition.Exit();
            }
        }

        private void Input_APressed(object sender, EventArgs e)
        {
            // A is ignored unless the box is YesNo.
            if (type == MessageBoxType.YesNo)
            {
                result = MessageBoxEventArgs.Yes;
                transition.Exit();
            }
        }

        /// <summary>
        /// Returns the results of the message box.
        /// </summary>
        private void Transition_TransitionComplete(object sender, TransitionEventArgs e)
        {
            // The answer is reported only once the fade-out has finished, and an in transition
            // completing does nothing. Subscribers receive the event before this screen calls
            // Exit.
            if (e.Mode == TransitionManager.TransitionMode.Out)
            {
                if (MessageBoxAnswered != null)
                    MessageBoxAnswered(this, new MessageBoxEventArgs(result));
                input.APressed -= new EventHandler(Input_APressed);
                input.BPressed -= new EventHandler(Input_BPressed);
                Exit();
            }
        }
        #endregion
    }
}
