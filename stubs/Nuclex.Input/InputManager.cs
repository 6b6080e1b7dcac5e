// Stand-in for Nuclex.Input (an input library that can't be had): the input manager and the
// extended game pad surface the game reads, over MonoGame's GamePad. The input device is a host
// device: a pad slot with no pad connected is filled from the keyboard (mapping in the README).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Nuclex.Input.Devices;

namespace Nuclex.Input
{
    /// <summary>One to Four are game pads, Five to Eight other joysticks.</summary>
    public enum ExtendedPlayerIndex
    {
        One, Two, Three, Four, Five, Six, Seven, Eight
    }

    public class InputManager
    {
        readonly ExtendedGamePad[] pads = new ExtendedGamePad[8];

        public InputManager()
        {
            for (int i = 0; i < pads.Length; i++)
                pads[i] = new ExtendedGamePad(i);
        }

        /// <summary>Takes a new reading of every device.</summary>
        public void Update()
        {
            foreach (ExtendedGamePad pad in pads)
                pad.Update();
        }

        public ExtendedGamePad GetGamePad(ExtendedPlayerIndex index)
        {
            return pads[(int)index];
        }
    }
}

namespace Nuclex.Input.Devices
{
    public class ExtendedGamePad
    {
        readonly int index;
        ExtendedGamePadState state = ExtendedGamePadState.Neutral;

        internal ExtendedGamePad(int index)
        {
            this.index = index;
        }

        public ExtendedGamePadState GetExtendedState()
        {
            return state;
        }

        internal void Update()
        {
            GamePadState pad = index < 4 ? GamePad.GetState(index) : new GamePadState();
            state = pad.IsConnected ? ExtendedGamePadState.FromPad(pad) : ExtendedGamePadState.FromKeyboard(Keyboard.GetState());
        }
    }

    public struct ExtendedGamePadState
    {
        /// <summary>Buttons 0 A, 1 B, 2 X, 3 Y, 4 LB, 5 RB, 6 Back, 7 Start, 8 LS, 9 RS, 10 Guide, 11 unused.</summary>
        bool[] buttons;
        public float X, Y, RotationX, RotationY, Slider1, Slider2;
        /// <summary>Hat direction in hundredths of a degree: 0 up, 9000 right; -1 centred.</summary>
        public int Pov1;

        internal static ExtendedGamePadState Neutral
        {
            get { return new ExtendedGamePadState { buttons = new bool[12], Pov1 = -1 }; }
        }

        public ButtonState GetButton(int button)
        {
            return buttons != null && button >= 0 && button < buttons.Length && buttons[button] ? ButtonState.Pressed : ButtonState.Released;
        }

        internal static ExtendedGamePadState FromPad(GamePadState pad)
        {
            ExtendedGamePadState state = Neutral;
            Buttons[] order = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder,
                Buttons.Back, Buttons.Start, Buttons.LeftStick, Buttons.RightStick, Buttons.BigButton };
            for (int i = 0; i < order.Length; i++)
                state.buttons[i] = pad.IsButtonDown(order[i]);
            state.X = pad.ThumbSticks.Left.X;
            state.Y = pad.ThumbSticks.Left.Y;
            state.RotationX = pad.ThumbSticks.Right.X;
            state.RotationY = pad.ThumbSticks.Right.Y;
            state.Slider1 = pad.Triggers.Left;
            state.Slider2 = pad.Triggers.Right;
            state.Pov1 = Hat(pad.DPad.Up == ButtonState.Pressed, pad.DPad.Right == ButtonState.Pressed,
                pad.DPad.Down == ButtonState.Pressed, pad.DPad.Left == ButtonState.Pressed);
            return state;
        }

        /// <summary>The keyboard stand-in pad; the keys avoid the ones the game reads itself.</summary>
        internal static ExtendedGamePadState FromKeyboard(KeyboardState keys)
        {
            ExtendedGamePadState state = Neutral;
            Keys[] order = { Keys.J, Keys.K, Keys.C, Keys.R, Keys.None, Keys.V, Keys.None, Keys.P };
            for (int i = 0; i < order.Length; i++)
                state.buttons[i] = order[i] != Keys.None && keys.IsKeyDown(order[i]);
            state.X = Axis(keys, Keys.A, Keys.D);
            state.Y = Axis(keys, Keys.S, Keys.W);
            state.RotationX = Axis(keys, Keys.Z, Keys.X);
            state.RotationY = Axis(keys, Keys.B, Keys.F);
            state.Slider1 = keys.IsKeyDown(Keys.S) ? 1 : 0;
            state.Slider2 = keys.IsKeyDown(Keys.W) ? 1 : 0;
            return state;
        }

        static float Axis(KeyboardState keys, Keys negative, Keys positive)
        {
            return (keys.IsKeyDown(positive) ? 1 : 0) - (keys.IsKeyDown(negative) ? 1 : 0);
        }

        static int Hat(bool up, bool right, bool down, bool left)
        {
            return up ? 0 : right ? 9000 : down ? 18000 : left ? 27000 : -1;
        }
    }
}
