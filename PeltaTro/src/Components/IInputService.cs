/*
 * Declares the input contract that other components fetch from the game's services. It offers
 * polled movement and trigger flags, the active player's index, one-shot events for directional
 * pushes and buttons, and a timed controller rumble.
 */
using System;
using Microsoft.Xna.Framework;

namespace PeltaTro.Components
{
    public interface IInputService
    {
        bool MoveLeft { get; }
        bool MoveRight { get; }
        bool MoveUp { get; }
        bool Trigger { get; }

        /// <summary>
        /// PurchaserComponent does nothing while this has no value, and uses the value to pick
        /// which signed-in gamer to check.
        /// </summary>
        PlayerIndex? ActivePlayerIndex { get; }

        event EventHandler PlayerIndexSelected;

        event EventHandler PushUp;
        event EventHandler PushDown;
        event EventHandler PushRight;
        event EventHandler PushLeft;

        event EventHandler APressed;
        event EventHandler BPressed;
        event EventHandler XPressed;
        event EventHandler YPressed;
        event EventHandler StartPressed;
        event EventHandler LeftShoulderPressed;
        event EventHandler RightShoulderPressed;
        event EventHandler BackPressed;

        void Rumble(TimeSpan duration);
    }
}
