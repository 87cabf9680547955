/*
 * Keeps the last five gamepad buttons pressed and turns them into a short text code. AddButton
 * enqueues a button and drops the oldest one, so the queue stays at five or fewer when it is
 * filled only through AddButton. CurrentCode reads the buttons oldest first and maps each one to a
 * token of one to five letters.
 */
using System;
using System.Collections.Generic;

using GamerServices = Microsoft.Xna.Framework.GamerServices;
using Input = Microsoft.Xna.Framework.Input;

namespace PeltaTro.Components
{
    /// <summary>
    /// A queue containing the various GamePad Buttons.
    /// </summary>
    public class ButtonQueue : Queue<Input.Buttons>
    {
        public string CurrentCode
        {
            get
            {
                String str = "";
                // Buttons without a case below, such as the D-pad, add no text, so they use a slot
                // in the queue but leave nothing in the code.
                foreach (Input.Buttons button in this)
                {

                    switch (button)
                    {
                        case Input.Buttons.X:
                            str += "X";
                            break;
                        case Input.Buttons.Y:
                            str += "Y";
                            break;
                        case Input.Buttons.A:
                            str += "A";
                            break;
                        case Input.Buttons.LeftTrigger:
                            str += "LT";
                            break;
                        case Input.Buttons.RightTrigger:
                            str += "RT";
                            break;
                        case Input.Buttons.B:
                            str += "B";
                            break;
                        case Input.Buttons.LeftStick:
                            str += "LS";
                            break;
                        case Input.Buttons.RightStick:
                            str += "RS";
                            break;
                        case Input.Buttons.Start:
                            str += "Start";
                            break;
                        case Input.Buttons.Back:
                            str += "Back";
                            break;
                    }
                }
                // Only the first character is dropped, whatever the length. X, Y, A, B, LT joins
                // to "XYABLT" (6 characters) and becomes "YABLT". Start then Back joins to
                // "StartBack" (9 characters) and becomes "tartBack".
                if (str.Length > 5)
                    str = str.Substring(1);
                return str;
            }
        }

        /// <summary>
        /// Add a button to the queue.
        /// </summary>
        public void AddButton(Input.Buttons button)
        {
            base.Enqueue(button);
            // Enqueue first, then trim, so a sixth button pushes out the oldest and the five most
            // recent remain. Calling the inherited Enqueue directly adds a button without this
            // limit.
            if (Count > 5)
                Dequeue();
        }
    }
}
