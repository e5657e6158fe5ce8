/*
 * Keeps this frame's and the last frame's keyboard, mouse and pad states so that each query can
 * tell a press in this frame from a held button. Update must run once per frame before any query.
 * It shifts the current states into PreviousState and tracks whether the mouse or the keys were
 * used last. The cursor and scroll properties are one-shot presses built on the just-pressed
 * checks. WithoutMouseButtons gives ScreenManager a copy in which no mouse button is down.
 */
using Microsoft.Xna.Framework.Input;

namespace dorvezo.Screens
{
    /// <summary>
    /// This frame's and the last frame's keyboard, mouse and pad, so presses can be told from
    /// holds.
    /// </summary>
    public class StateAwareInputState
    {
        public class InputStates
        {
            public KeyboardState KeyboardState;
            public MouseState MouseState;
            public GamePadState GamePadState;
        }

        public InputStates CurrentState = new InputStates();
        public InputStates PreviousState = new InputStates();

        /// <summary>
        /// On when the mouse moves or clicks, off when a key or pad button is pressed.
        /// </summary>
        public bool MouseActive;

        public void Update(KeyboardState keyboard, MouseState mouse, GamePadState gamePad)
        {
            // The old InputStates object becomes PreviousState as it is, and CurrentState gets a
            // new one, so the two never share an object.
            PreviousState = CurrentState;
            CurrentState = new InputStates { KeyboardState = keyboard, MouseState = mouse, GamePadState = gamePad };
            // Keys count only when some key is down and the keyboard changed, and pad buttons only
            // when they changed and at least one is down, so releases and keys held from earlier
            // frames do not turn the mouse off.
            if (keyboard.GetPressedKeyCount() > 0 && keyboard != PreviousState.KeyboardState || gamePad.Buttons != PreviousState.GamePadState.Buttons && gamePad.Buttons != default)
            {
                MouseActive = false;
            }
            // This is checked after the keys, so a frame with both counts as mouse use; a held
            // mouse button keeps MouseActive on in every frame.
            if (mouse.Position != PreviousState.MouseState.Position || mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed || mouse.MiddleButton == ButtonState.Pressed || mouse.ScrollWheelValue != PreviousState.MouseState.ScrollWheelValue)
            {
                MouseActive = true;
            }
        }

        /// <summary>
        /// The same frames with every mouse button up; the position and the wheel stay.
        /// </summary>
        public StateAwareInputState WithoutMouseButtons() => new StateAwareInputState
        {
            CurrentState = WithoutMouseButtons(CurrentState),
            PreviousState = WithoutMouseButtons(PreviousState),
            MouseActive = MouseActive
        };

        /// <summary>
        /// X1 and X2 are released along with the three main buttons.
        /// </summary>
        private static InputStates WithoutMouseButtons(InputStates state) => new InputStates
        {
            KeyboardState = state.KeyboardState,
            GamePadState = state.GamePadState,
            MouseState = new MouseState(state.MouseState.X, state.MouseState.Y, state.MouseState.ScrollWheelValue, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released)
        };

        /// <summary>
        /// before is read only for the wheel, which has no pressed state and is measured as a
        /// change since the last frame; with before null the wheel never counts as down.
        /// </summary>
        private static bool IsDown(InputStates state, MouseButtons button, InputStates before)
        {
            switch (button)
            {
                case MouseButtons.LeftMouse: return state.MouseState.LeftButton == ButtonState.Pressed;
                case MouseButtons.RightMouse: return state.MouseState.RightButton == ButtonState.Pressed;
                case MouseButtons.MiddleMouse: return state.MouseState.MiddleButton == ButtonState.Pressed;
                case MouseButtons.X1:
                // X1 and NavigateBack read the same button, as do X2 and NavigateForward.
                case MouseButtons.NavigateBack: return state.MouseState.XButton1 == ButtonState.Pressed;
                case MouseButtons.X2:
                case MouseButtons.NavigateForward: return state.MouseState.XButton2 == ButtonState.Pressed;
                case MouseButtons.ScrollUp: return before != null && state.MouseState.ScrollWheelValue > before.MouseState.ScrollWheelValue;
                case MouseButtons.ScrollDown: return before != null && state.MouseState.ScrollWheelValue < before.MouseState.ScrollWheelValue;
            }
            return false;
        }

        public bool IsMouseButtonDown(MouseButtons button) => IsDown(CurrentState, button, PreviousState);

        /// <summary>
        /// The wheel has no held state: a notch is a press in the frame it turns.
        /// </summary>
        public bool IsMouseButtonJustPressed(MouseButtons button) =>
            IsDown(CurrentState, button, PreviousState) && (button == MouseButtons.ScrollUp || button == MouseButtons.ScrollDown || !IsDown(PreviousState, button, null));

        public bool IsKeyboardKeyDown(Keys key) => CurrentState.KeyboardState.IsKeyDown(key);
        public bool IsKeyboardKeyUp(Keys key) => CurrentState.KeyboardState.IsKeyUp(key);
        /// <summary>
        /// This is true only in the first frame that a key is held.
        /// </summary>
        public bool IsKeyboardKeyJustPressed(Keys key) => CurrentState.KeyboardState.IsKeyDown(key) && PreviousState.KeyboardState.IsKeyUp(key);

        public bool IsGamePadButtonDown(Buttons button) => CurrentState.GamePadState.IsButtonDown(button);
        public bool IsGamePadButtonJustPressed(Buttons button) => CurrentState.GamePadState.IsButtonDown(button) && PreviousState.GamePadState.IsButtonUp(button);

        /// <summary>
        /// True when any of the combo's key, pad button or mouse button is down.
        /// </summary>
        public bool IsComboButtonDown(ComboInput combo) =>
            combo.Key.HasValue && IsKeyboardKeyDown(combo.Key.Value) ||
            combo.GamePadButton.HasValue && IsGamePadButtonDown(combo.GamePadButton.Value) ||
            combo.MouseButton.HasValue && IsMouseButtonDown(combo.MouseButton.Value);

        /// <summary>
        /// Any set member counts and unset members are skipped, so a combo with nothing set is
        /// never pressed.
        /// </summary>
        public bool IsComboButtonJustPressed(ComboInput combo) =>
            combo.Key.HasValue && IsKeyboardKeyJustPressed(combo.Key.Value) ||
            combo.GamePadButton.HasValue && IsGamePadButtonJustPressed(combo.GamePadButton.Value) ||
            combo.MouseButton.HasValue && IsMouseButtonJustPressed(combo.MouseButton.Value);

        /// <summary>
        /// These are presses only: holding an arrow moves once, not repeatedly.
        /// </summary>
        public bool CursorUp => IsKeyboardKeyJustPressed(Keys.Up) || IsGamePadButtonJustPressed(Buttons.DPadUp);
        public bool CursorDown => IsKeyboardKeyJustPressed(Keys.Down) || IsGamePadButtonJustPressed(Buttons.DPadDown);
        public bool CursorLeft => IsKeyboardKeyJustPressed(Keys.Left) || IsGamePadButtonJustPressed(Buttons.DPadLeft);
        public bool CursorRight => IsKeyboardKeyJustPressed(Keys.Right) || IsGamePadButtonJustPressed(Buttons.DPadRight);

        /// <summary>
        /// The wheel is not part of these properties; it is read through IsMouseButtonJustPressed.
        /// </summary>
        public bool ScrollUp => IsKeyboardKeyJustPressed(Keys.PageUp);
        public bool ScrollDown => IsKeyboardKeyJustPressed(Keys.PageDown);
        public bool ScrollLeft => IsKeyboardKeyJustPressed(Keys.Home);
        public bool ScrollRight => IsKeyboardKeyJustPressed(Keys.End);
    }
}
