/*
 * Checks StateAwareInputState on its own, with no game running. Each test builds one instance,
 * calls Update with hand-made keyboard, mouse and gamepad states, and reads the derived queries.
 * It covers combos that join a key, a mouse button and a pad button, wheel movement read as
 * scroll-button presses, the MouseActive flag, and the cursor and scroll properties fed by keys
 * and the D-pad.
 */
using dorvezo.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using selbevex;
using Xunit;

namespace selbevex.Tests
{
    public class InputTests
    {
        /// <summary>
        /// Builds a mouse state at x with y fixed at 100; only the wheel value and the left button
        /// vary.
        /// </summary>
        private static MouseState Mouse(int x, int wheel = 0, ButtonState left = ButtonState.Released) =>
            new MouseState(x, 100, wheel, left, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

        /// <summary>
        /// The up argument sets only the D-pad's up direction; the other three stay released.
        /// </summary>
        private static GamePadState Pad(Buttons buttons, ButtonState up = ButtonState.Released) =>
            new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(buttons), new GamePadDPad(up, ButtonState.Released, ButtonState.Released, ButtonState.Released));

        [Fact]
        public void ComboMatchesAnyOfItsInputsOnThePressOnly()
        {
            var input = new StateAwareInputState();
            var mixer = new ComboInput { GamePadButton = Buttons.RightShoulder, Key = Keys.M };
            input.Update(new KeyboardState(), Mouse(0), Pad(Buttons.RightShoulder));
            Assert.True(input.IsComboButtonJustPressed(mixer));
            Assert.True(input.IsComboButtonDown(mixer));
            // A second frame with the shoulder held keeps the combo down but no longer just
            // pressed.
            input.Update(new KeyboardState(), Mouse(0), Pad(Buttons.RightShoulder));
            Assert.False(input.IsComboButtonJustPressed(mixer));
            // A fresh M press counts as a press of the combo even while the shoulder is still
            // held.
            input.Update(new KeyboardState(Keys.M), Mouse(0), Pad(Buttons.RightShoulder));
            Assert.True(input.IsComboButtonJustPressed(mixer));
            // With only the left mouse button down, the mixer combo, which has no mouse button, is
            // up, while a combo joining LeftShift with LeftMouse is down from the mouse alone.
            input.Update(new KeyboardState(), Mouse(0, 0, ButtonState.Pressed), Pad(0));
            Assert.False(input.IsComboButtonDown(mixer));
            Assert.True(input.IsComboButtonDown(new ComboInput { Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }));
        }

        [Fact]
        public void WheelNotchesArePressesOfTheScrollButtons()
        {
            var input = new StateAwareInputState();
            // The wheel value is cumulative: going from 0 to 120 is one notch up.
            input.Update(new KeyboardState(), Mouse(0, 120), Pad(0));
            Assert.True(input.IsMouseButtonJustPressed(MouseButtons.ScrollUp));
            Assert.False(input.IsMouseButtonJustPressed(MouseButtons.ScrollDown));
            // The same value on the next frame means no notch, so ScrollUp is not even down.
            input.Update(new KeyboardState(), Mouse(0, 120), Pad(0));
            Assert.False(input.IsMouseButtonDown(MouseButtons.ScrollUp));
            // Going back from 120 to 0 is one notch down.
            input.Update(new KeyboardState(), Mouse(0, 0), Pad(0));
            Assert.True(input.IsMouseButtonJustPressed(MouseButtons.ScrollDown));
        }

        [Fact]
        public void TheMouseIsActiveUntilAKeyOrButtonIsPressed()
        {
            var input = new StateAwareInputState();
            input.Update(new KeyboardState(), Mouse(5), Pad(0));
            Assert.True(input.MouseActive);
            // A key press clears MouseActive even though the mouse stayed put; moving it from 5 to
            // 6 sets the flag again.
            input.Update(new KeyboardState(Keys.A), Mouse(5), Pad(0));
            Assert.False(input.MouseActive);
            input.Update(new KeyboardState(), Mouse(6), Pad(0));
            Assert.True(input.MouseActive);
            input.Update(new KeyboardState(), Mouse(6), Pad(Buttons.A));
            Assert.False(input.MouseActive);
        }

        [Fact]
        public void CursorAndScrollKeys()
        {
            var input = new StateAwareInputState();
            // Left and the D-pad's up drive CursorLeft and CursorUp; PageDown and End drive
            // ScrollDown and ScrollRight.
            input.Update(new KeyboardState(Keys.Left, Keys.PageDown, Keys.End), Mouse(0), Pad(0, ButtonState.Pressed));
            Assert.Equal((true, false, true, false), (input.CursorUp, input.CursorDown, input.CursorLeft, input.CursorRight));
            Assert.Equal((false, true, false, true), (input.ScrollUp, input.ScrollDown, input.ScrollLeft, input.ScrollRight));
        }
    }
}
