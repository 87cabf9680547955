/*
 * Stand-in for the Xbox 360 controller, which is a device: starts the real game with an SDL
 * virtual game controller (in MonoGame's own libSDL2) whose buttons and sticks follow the
 * keyboard every frame, so the game can be played, or driven under Xvfb, without a pad.
 * Arrows = D-pad (it moves the player as the left stick does; driving both would raise every
 * menu push twice), Z = A, X = X, C = B, V = Y, A = left trigger, S = right trigger,
 * Q/W = left/right shoulder, Enter = Start, Backspace = Back, I/J/K/L = right stick.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PeltaTro;

namespace KeyboardPad
{
    public class KeyboardPadGame : OpacsGame
    {
        public static void Main(string[] args)
        {
            OpacsGame.Run<KeyboardPadGame>();
        }

        public KeyboardPadGame()
        {
            // After the base constructor, which starts SDL.
            Pad = new VirtualPad();
        }

        public VirtualPad Pad { get; private set; }

        protected override void Update(GameTime gameTime)
        {
            Pad.Apply(Keyboard.GetState());
            base.Update(gameTime);
        }
    }

    /// <summary>
    /// An SDL virtual game controller; Apply sets its buttons and axes from a keyboard state.
    /// </summary>
    public class VirtualPad
    {
        const string Sdl = "libSDL2-2.0.so.0";
        const int GameControllerType = 1, AxisCount = 6, ButtonCount = 15;

        [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(Sdl)] static extern void SDL_JoystickUpdate();

        // SDL game controller buttons: A, B, X, Y, Back, Guide, Start, LeftStick, RightStick,
        // LeftShoulder, RightShoulder, DPadUp, DPadDown, DPadLeft, DPadRight.
        static readonly Keys[] ButtonKeys =
        {
            Keys.Z, Keys.C, Keys.X, Keys.V, Keys.Back, Keys.None, Keys.Enter, Keys.None, Keys.None,
            Keys.Q, Keys.W, Keys.Up, Keys.Down, Keys.Left, Keys.Right
        };

        readonly IntPtr joystick;

        public VirtualPad()
        {
            joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(GameControllerType, AxisCount, ButtonCount, 0));
        }

        public void Apply(KeyboardState keys)
        {
            for (int i = 0; i < ButtonKeys.Length; i++)
                SDL_JoystickSetVirtualButton(joystick, i, (byte)(ButtonKeys[i] != Keys.None && keys.IsKeyDown(ButtonKeys[i]) ? 1 : 0));
            // Axes: left X, left Y (left at rest), right X, right Y (down is positive), left and
            // right trigger.
            short[] axes =
            {
                0, 0, Axis(keys, Keys.J, Keys.L), Axis(keys, Keys.I, Keys.K),
                Trigger(keys, Keys.A), Trigger(keys, Keys.S)
            };
            for (int i = 0; i < AxisCount; i++)
                SDL_JoystickSetVirtualAxis(joystick, i, axes[i]);
            SDL_JoystickUpdate();
        }

        /// <summary>
        /// SDL reads a trigger's whole axis range as released to fully pressed.
        /// </summary>
        static short Trigger(KeyboardState keys, Keys key)
        {
            return keys.IsKeyDown(key) ? short.MaxValue : short.MinValue;
        }

        static short Axis(KeyboardState keys, Keys negative, Keys positive)
        {
            return (short)((keys.IsKeyDown(negative) ? -short.MaxValue : 0) + (keys.IsKeyDown(positive) ? short.MaxValue : 0));
        }
    }
}
