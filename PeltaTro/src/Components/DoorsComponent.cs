/*
 * Places the title screen's doors at fixed world rectangles, finds which door a given rectangle
 * overlaps, and draws the doors plus a prompt and caption for that door. Initialize builds the
 * door list and LoadContent loads the textures and the font. CheckCollision refreshes
 * intersectedDoor, which both Draw and the IntersectedDoor property read, so it needs to run
 * before Draw each frame. Draw shifts the world rectangles by the game's camera offset and fades
 * everything with the game's Alpha.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

using PeltaTro.Elements;

namespace PeltaTro.Components
{
    /// <summary>
    /// Contains all elements that exit from the title screen.
    /// </summary>
    public class DoorsComponent : DrawableGameComponent
    {
        #region Fields

        private List<Door> titleScreenDoors;
        private Door intersectedDoor;
        private Texture2D doorTexture;
        private Texture2D pressX;
        private Texture2D frame;
        private ContentManager content;
        private SpriteFont subtitleFont;
        /// <summary>
        /// Screen-space rectangle for the caption frame. It is not shifted by the camera, so the
        /// caption stays in place while the view scrolls.
        /// </summary>
        private Rectangle subtitlePosition =
            new Rectangle(431, 268, 418, 184);
        /// <summary>
        /// Caption rectangle used only for the start game door, in place of subtitlePosition.
        /// </summary>
        private Rectangle startGamePosition =
            new Rectangle(128, 72, 418, 184);

        private Vector2 frameCenter;
        private Vector2 shadowOffset = new Vector2(2f, 2f);

        #endregion Fields

        #region Properties
        
        /// <summary>
        /// Door found by the last CheckCollision call, or null when no door overlapped.
        /// </summary>
        public Door IntersectedDoor
        {
            get { return intersectedDoor; }
        }

        /// <summary>
        /// Hides the base Game property with a typed one. The "as" cast gives null if the host game
        /// is not an OpacsGame.
        /// </summary>
        public new OpacsGame Game
        {
            get { return base.Game as OpacsGame; }
        }

        #endregion Properties

        #region Public Methods

        public DoorsComponent(Game game)
            : base(game)
        {
        }

        /// <summary>
        /// Checks the player for collision, with the doors.  Door bounding
        /// boxes are stored in the list titleScreenDoors.
        /// </summary>
        public void CheckCollision(Rectangle rectangle)
        {
            // Cleared first, so a frame with no overlap leaves no door from an earlier frame.
            intersectedDoor = null;

            // Doors are tested in list order and the first hit is kept, except for one door type
            // per mode. For that type the scan continues, so a later overlapping door replaces it;
            // if none does, it stays selected.
            foreach (Door door in titleScreenDoors)
            {
                if (door.Bounds.Intersects(rectangle))
                {
                    intersectedDoor = door;

                    // In trial mode the load game door is the type the scan passes over, and in
                    // the full game it is the purchase door. The purchase and extras doors share
                    // the same bounds, and extras comes later in the list. So in the full game
                    // that spot selects the extras door, while in trial mode the scan stops at the
                    // purchase door.
                    if (Guide.IsTrialMode)
                    {
                        if (intersectedDoor.Type != DoorType.LoadGameDoor)
                            break;
                    }
                    else
                    {
                        if (intersectedDoor.Type != DoorType.PurchaseDoor)
                            break;
                    }
                }
            }
        }

        public override void Initialize()
        {
            titleScreenDoors = new List<Door>();

            Door startGameDoor = new Door();
            Door quitGameDoor = new Door();
            Door creditDoor = new Door();
            Door optionsDoor = new Door();
            Door purchaseDoor = new Door();
            // This door gets no Type or Bounds below, so it keeps whatever new Door() gives it. It
            // is still listed, tested and drawn.
            Door spareDoor = new Door();
            Door extrasDoor = new Door();

            titleScreenDoors.Add(startGameDoor);
            titleScreenDoors.Add(quitGameDoor);
            titleScreenDoors.Add(creditDoor);
            titleScreenDoors.Add(optionsDoor);
            titleScreenDoors.Add(purchaseDoor);
            titleScreenDoors.Add(spareDoor);
            titleScreenDoors.Add(extrasDoor);

            startGameDoor.Type = DoorType.StartGameDoor;
            // Bounds are world coordinates and 128 by 128 each; Draw converts them to screen
            // space.
            startGameDoor.Bounds =
                new Rectangle(
                    1632,
                    224,
                    128,
                    128);

            quitGameDoor.Type = DoorType.QuitGameDoor;
            quitGameDoor.Bounds =
                new Rectangle(
                    2976,
                    864,
                    128,
                    128);

            creditDoor.Type = DoorType.CreditsDoor;
            creditDoor.Bounds =
                new Rectangle(
                    1568,
                    928,
                    128,
                    128);

            optionsDoor.Type = DoorType.OptionsDoor;
            optionsDoor.Bounds =
                new Rectangle(
                    1824,
                    928,
                    128,
                    128);

            purchaseDoor.Type = DoorType.PurchaseDoor;
            purchaseDoor.Bounds =
                new Rectangle(
                    2080,
                    928,
                    128,
                    128);

            extrasDoor.Type = DoorType.ExtrasDoor;
            extrasDoor.Bounds =
                new Rectangle(
                    2080,
                    928,
                    128,
                    128);

            // Called last. In XNA's DrawableGameComponent, base Initialize calls LoadContent.
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // A ContentManager owned by this component and rooted at "Content", so the asset names
            // below are relative to that folder.
            content = new ContentManager(Game.Services);
            content.RootDirectory = "Content";

            doorTexture = content.Load<Texture2D>("Textures/DoorBlank");
            pressX = content.Load<Texture2D>("Textures/PressX");
            subtitleFont = content.Load<SpriteFont>("Fonts/MenuFont");
            frame = content.Load<Texture2D>("Textures/DoorLabel");
            frameCenter = new Vector2(frame.Width, frame.Height) / 2.0f +
                new Vector2(0.0f, 7f);
        }

        public override void Draw(GameTime gameTime)
        {
            // One tint for all door sprites, using the game's alpha so the doors fade along with
            // the rest of the game.
            Color color = new Color(Color.White, Game.Alpha);
            Rectangle pos;

            foreach (Door door in titleScreenDoors)
            {
                pos = door.Bounds;
                // World to screen: the camera offset is added to each door's position. With offset
                // (-1500, -100), the start door at (1632, 224) draws at (132, 124).
                pos.X = pos.X + (int)Game.CameraOffset.X;
                pos.Y = pos.Y + (int)Game.CameraOffset.Y;

                Game.SpriteBatch.Draw(doorTexture, pos, color);
            }

            if (intersectedDoor != null)
            {
                // The prompt is a 38 by 38 icon placed 47 px right and 53 px down inside the 128
                // px door. It is then moved to screen space like the doors.
                Rectangle bounds =
                    new Rectangle(
                        intersectedDoor.Bounds.X + 47,
                        intersectedDoor.Bounds.Y + 53,
                        38,
                        38);

                // draw X above door
                DoorType dt = intersectedDoor.Type;
                bounds.X = bounds.X + (int)Game.CameraOffset.X;
                bounds.Y = bounds.Y + (int)Game.CameraOffset.Y;

                Game.SpriteBatch.Draw(pressX,
                    bounds,
                    color);

                Rectangle subposition = subtitlePosition;
                string text = "";

                // Door types without a case here leave text empty, so only the prompt icon is
                // drawn, with no frame or caption.
                if (dt == DoorType.CreditsDoor)
                {
                    text = "View Credits";
                }
                else if (dt == DoorType.OptionsDoor)
                {
                    text = "Options";
                }
                else if (dt == DoorType.PurchaseDoor)
                {
                    text = "Buy Opac's Journey";
                }
                else if (dt == DoorType.QuitGameDoor)
                {
                    text = "Quit";
                }
                else if (dt == DoorType.ExtrasDoor)
                {
                    text = "Secret Door";
                }
                else if (dt == DoorType.StartGameDoor)
                {
                    text = "Start Game";
                    subposition = startGamePosition;
                }

                // Half the measured text size, used to centre the text in the frame.
                Vector2 center = subtitleFont.MeasureString(text) / 2.0f;

                if (!string.IsNullOrEmpty(text))
                {
                    Game.SpriteBatch.Draw(
                        frame,
                        subposition,
                        null,
                        color);

                    // Centring uses integer halves of the frame. For subtitlePosition (431, 268,
                    // 418, 184) and text measuring 200 by 40, this gives (431 + 209 - 100, 268 +
                    // 92 - 20) = (540, 340).
                    Vector2 centerText = new Vector2(
                        subposition.X + (subposition.Width / 2 - center.X),
                        subposition.Y + (subposition.Height / 2 - center.Y));

                    // The black copy is drawn first, offset by shadowOffset, and the green text
                    // drawn next covers it, which leaves a drop shadow. Drawing them in the other
                    // order would put the shadow over the green text.
                    Game.SpriteBatch.DrawString(
                        subtitleFont,
                        text,
                        centerText + shadowOffset,
                        new Color(Color.Black, Game.Alpha));

                    Game.SpriteBatch.DrawString(
                        subtitleFont,
                        text,
                        centerText,
                        new Color(Color.Green, Game.Alpha));
                }
            }
        }

        #endregion Public Methods
    }
}
