/*
 * Polls gamepads once per frame through the XNA GameComponent Update loop and turns their state
 * into events, level flags and a filtered right stick. Until a controller is chosen, Update scans
 * players One to Four for a held A button and locks onto the first one it finds; after that only
 * that pad is read. Each frame compares the new reading with the one saved from the last frame, so
 * press events and stick pushes fire once on the transition rather than every frame the input is
 * held. New trigger, face, shoulder, Back and Start presses are also fed to a ButtonQueue, read
 * back through GetLastFiveCode. Rumble starts vibration, and the countdown's TimeOut handler stops
 * it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using PeltaTro.Utilities;

namespace PeltaTro.Components
{
    public class InputComponent : GameComponent, IInputService
    {
        /// <summary>
        /// Null until a controller has been found. While it is null, Update does nothing but
        /// search, and both Rumble and the timeout handler skip the vibration call.
        /// </summary>
        private PlayerIndex? activePlayerIndex = null;

        /// <summary>
        /// previousGamePadState is last frame's reading, kept so IsButtonDownNew and the stick
        /// checks can detect edges; gamePadState is this frame's reading.
        /// </summary>
        private GamePadState previousGamePadState, gamePadState;
        /// <summary>
        /// Level flags recomputed on every Update from the current state, true for as long as the
        /// input is held.
        /// </summary>
        private bool trigger, moveLeft, moveRight, moveUp;
        private Vector2 cameraThumbstick;

        public bool MoveLeft
        {
            get { return moveLeft; }
        }
        public bool MoveRight
        {
            get { return moveRight; }
        }
        public bool MoveUp
        {
            get { return moveUp; }
        }
        public bool Trigger
        {
            get { return trigger; }
        }
        /// <summary>
        /// The right stick after the dead zone and with X negated, as built in Update.
        /// </summary>
        public Vector2 RightThumbstick
        {
            get { return cameraThumbstick; }
        }
        public PlayerIndex? ActivePlayerIndex
        {
            get { return activePlayerIndex; }
        }

        /// <summary>
        /// Raised once, when CheckForGamepadInput picks a controller.
        /// </summary>
        public event EventHandler PlayerIndexSelected;
        /// <summary>
        /// The Push events fire on a new D-pad press or when the left stick first crosses 0.6 in
        /// that direction. Both sources can raise the same event in one frame.
        /// </summary>
        public event EventHandler PushUp;
        public event EventHandler PushDown;
        public event EventHandler PushRight;
        public event EventHandler PushLeft;
        public event EventHandler APressed;
        public event EventHandler BPressed;
        public event EventHandler XPressed;
        public event EventHandler YPressed;
        public event EventHandler StartPressed;
        public event EventHandler LeftShoulderPressed;
        public event EventHandler RightShoulderPressed;
        public event EventHandler BackPressed;

        /// <summary>
        /// Collects new trigger, face, shoulder, Back and Start presses in Update; D-pad and stick
        /// directions are never added.
        /// </summary>
        private ButtonQueue buttonQ = new ButtonQueue();

        /// <summary>
        /// Stopwatch for rumbling.
        /// </summary>
        private Countdown rumbleStopwatch =
            new Countdown(TimeSpan.FromSeconds(0.5));

        /// <summary>
        /// Construct a new InputComponent.
        /// </summary>
        /// <param name="game">The owning Game instance.</param>
        public InputComponent(Game game)
            : base(game)
        {

        }

        /// <summary>
        /// Checks players One to Four in order and takes the first whose A button is down, so if
        /// two pads hold A at once the lower index wins. It returns after the first match, so
        /// PlayerIndexSelected is raised at most once per call. If no pad holds A,
        /// activePlayerIndex stays null and Update tries again next frame.
        /// </summary>
        private void CheckForGamepadInput()
        {
            PlayerIndex testPlayer = PlayerIndex.One;
            if (PeekAButton(testPlayer))
            {
                activePlayerIndex = testPlayer;
                if (PlayerIndexSelected != null)
                    PlayerIndexSelected(this, EventArgs.Empty);
                return;
            }

            testPlayer = PlayerIndex.Two;
            if (PeekAButton(testPlayer))
            {
                activePlayerIndex = testPlayer;
                if (PlayerIndexSelected != null)
                    PlayerIndexSelected(this, EventArgs.Empty);
                return;
            }

            testPlayer = PlayerIndex.Three;
            if (PeekAButton(testPlayer))
            {
                activePlayerIndex = testPlayer;
                if (PlayerIndexSelected != null)
                    PlayerIndexSelected(this, EventArgs.Empty);
                return;
            }

            testPlayer = PlayerIndex.Four;
            if (PeekAButton(testPlayer))
            {
                activePlayerIndex = testPlayer;
                if (PlayerIndexSelected != null)
                    PlayerIndexSelected(this, EventArgs.Empty);
                return;
            }
        }

        /// <summary>
        /// Reads the pad directly rather than through the cached states, since no player has been
        /// chosen yet. A held A also raises APressed here, so the press that picks the controller
        /// still reaches listeners.
        /// </summary>
        private bool PeekAButton(PlayerIndex check)
        {
            if (GamePad.GetState(check).IsButtonDown(Buttons.A))
            {
                if (APressed != null)
                    APressed(this, EventArgs.Empty);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if the chosen button has just been pressed
        /// in the current call to Update.
        /// </summary>
        /// <param name="button">The Buttons value to compare.</param>
        /// <returns>True if button just pressed this frame.</returns>
        private bool IsButtonDownNew(Buttons button)
        {
            // True only on the frame the button goes from up to down. While it is held, both
            // states are down and this returns false, so each event fires once per press.
            return (previousGamePadState.IsButtonUp(button) &&
                (gamePadState.IsButtonDown(button)));
        }

        /// <summary>
        /// Causes the game controller to rumble.
        /// </summary>
        public void Rumble(TimeSpan duration)
        {
            // Starts both motors at half strength. They keep running until the countdown raises
            // TimeOut and RumbleStopwatch_TimeOut sets them to zero; the countdown only advances
            // in Update once a controller is chosen.
            if (activePlayerIndex != null)
                GamePad.SetVibration(activePlayerIndex.Value, 0.5f, 0.5f);
            rumbleStopwatch.Duration = duration;
            rumbleStopwatch.Go();
        }

        /// <summary>
        /// Returns the current button code.
        /// </summary>
        public string GetLastFiveCode()
        {
            return buttonQ.CurrentCode;
        }

        #region Overrides
        public override void Initialize()
        {
            base.Initialize();
            // Without this subscription, nothing in this component would turn the motors off after
            // a Rumble.
            rumbleStopwatch.TimeOut += new EventHandler(RumbleStopwatch_TimeOut);
        }

        /// <summary>
        /// Read the current state of the gamepad
        /// and cache the reads for Update.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Seeds previousGamePadState with the pad's current state right after selection. The A
            // press used for selection is then already down, so it does not fire APressed a second
            // time through IsButtonDownNew.
            if (activePlayerIndex == null)
            {
                CheckForGamepadInput();
                if (activePlayerIndex != null)
                    previousGamePadState = GamePad.GetState(activePlayerIndex.Value);
            }
            // Nothing below runs, the rumble countdown included, until a controller is chosen.
            if (activePlayerIndex == null)
            {
                return;
            }

            rumbleStopwatch.Update(gameTime.ElapsedGameTime);

            // Read the current state of the game pad
            gamePadState = GamePad.GetState(activePlayerIndex.Value);

            // Triggers only go to the button queue; they raise no events and instead feed the
            // trigger flag below.
            if (IsButtonDownNew(Buttons.LeftTrigger))
                buttonQ.AddButton(Buttons.LeftTrigger);
            if (IsButtonDownNew(Buttons.RightTrigger))
                buttonQ.AddButton(Buttons.RightTrigger);

            if (IsButtonDownNew(Buttons.Back))
            {
                buttonQ.AddButton(Buttons.Back);
                if (BackPressed != null)
                    BackPressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.A))
            {
                buttonQ.AddButton(Buttons.A);
                if (APressed != null)
                    APressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.B))
            {
                buttonQ.AddButton(Buttons.B);
                if (BPressed != null)
                    BPressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.X))
            {
                buttonQ.AddButton(Buttons.X);
                if (XPressed != null)
                    XPressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.Y))
            {
                buttonQ.AddButton(Buttons.Y);
                if (YPressed != null)
                    YPressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.Start))
            {
                buttonQ.AddButton(Buttons.Start);
                if (StartPressed != null)
                    StartPressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.LeftShoulder))
            {
                buttonQ.AddButton(Buttons.LeftShoulder);
                if (LeftShoulderPressed != null)
                    LeftShoulderPressed(this, EventArgs.Empty);
            }
            if (IsButtonDownNew(Buttons.RightShoulder))
            {
                buttonQ.AddButton(Buttons.RightShoulder);
                if (RightShoulderPressed != null)
                    RightShoulderPressed(this, EventArgs.Empty);
            }
            // D-pad presses only raise the Push events and are not added to the button queue.
            if (IsButtonDownNew(Buttons.DPadDown) && PushDown != null)
                PushDown(this, EventArgs.Empty);
            if (IsButtonDownNew(Buttons.DPadLeft) && PushLeft != null)
                PushLeft(this, EventArgs.Empty);
            if (IsButtonDownNew(Buttons.DPadRight) && PushRight != null)
                PushRight(this, EventArgs.Empty);
            if (IsButtonDownNew(Buttons.DPadUp) && PushUp != null)
                PushUp(this, EventArgs.Empty);

            // Edge check on the left stick: it fires when X is past -0.6 this frame but was not
            // past it last frame. For example, last -0.5 and now -0.7 raises PushLeft once; a
            // following frame at -0.8 does not, because the previous value is already below -0.6.
            if (gamePadState.ThumbSticks.Left.X < -0.6f &&
                previousGamePadState.ThumbSticks.Left.X >= -0.6f &&
                PushLeft != null)
            {
                PushLeft(this, EventArgs.Empty);
            }
            if (gamePadState.ThumbSticks.Left.X > 0.6f &&
                previousGamePadState.ThumbSticks.Left.X <= 0.6f &&
                PushRight != null)
            {
                PushRight(this, EventArgs.Empty);
            }
            if (gamePadState.ThumbSticks.Left.Y < -0.6f &&
                previousGamePadState.ThumbSticks.Left.Y >= -0.6f &&
                PushDown != null)
            {
                PushDown(this, EventArgs.Empty);
            }
            if (gamePadState.ThumbSticks.Left.Y > 0.6f &&
                previousGamePadState.ThumbSticks.Left.Y <= 0.6f &&
                PushUp != null)
            {
                PushUp(this, EventArgs.Empty);
            }

            // Set movement flags based on direction.
            moveLeft = (gamePadState.IsButtonDown(Buttons.DPadLeft) ||
                gamePadState.ThumbSticks.Left.X < -0.6f);
            moveRight = (gamePadState.IsButtonDown(Buttons.DPadRight) ||
                gamePadState.ThumbSticks.Left.X > 0.6f);
            // There is no down flag; downward input reaches listeners only through PushDown.
            moveUp = (gamePadState.IsButtonDown(Buttons.DPadUp) ||
                gamePadState.ThumbSticks.Left.Y > 0.6f);

            // The dead zone tests the stick's length, not each axis. (0.3, 0.3) has a length of
            // about 0.42 and passes unchanged, while (0.2, 0.3) at about 0.36 becomes zero.
            if (gamePadState.ThumbSticks.Right.Length() > .4f)
            {
                cameraThumbstick = gamePadState.ThumbSticks.Right;
            }
            else
            {
                cameraThumbstick = Vector2.Zero;
            }
            // Horizontal camera input is inverted, so pushing right gives a negative X; negating
            // zero leaves the dead-zone case at zero.
            cameraThumbstick.X = -cameraThumbstick.X;
            // True while either trigger is held, and exposed through the Trigger property.
            trigger = gamePadState.IsButtonDown(Buttons.RightTrigger) ||
                gamePadState.IsButtonDown(Buttons.LeftTrigger);

            // Update saved state.
            previousGamePadState = gamePadState;

            base.Update(gameTime);
        }

        /// <summary>
        /// Stops vibration when the countdown started by Rumble expires.
        /// </summary>
        private void RumbleStopwatch_TimeOut(object sender, EventArgs e)
        {
            if (activePlayerIndex != null)
                GamePad.SetVibration(activePlayerIndex.Value, 0, 0);
        }
        #endregion
    }
}
