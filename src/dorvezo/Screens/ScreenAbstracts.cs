/*
 * Defines the screen contracts and input descriptors. Every screen takes a GameTime and the game
 * in Update and Draw, and input-aware screens add UpdateInput, which also receives a
 * StateAwareInputState.
 */
using selbevex;
using Microsoft.Xna.Framework;

namespace dorvezo.Screens
{
    /// <summary>
    /// Each field is nullable, so a combo can name a key, a gamepad button, a mouse input, any mix
    /// of them, or none.
    /// </summary>
    public struct ComboInput {
        public Microsoft.Xna.Framework.Input.Keys? Key;
        public Microsoft.Xna.Framework.Input.Buttons? GamePadButton;
        public MouseButtons? MouseButton;
    }
    public interface IInputableScreen : IScreen
    {
        bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState);
    }

    public interface IScreen
    {
        bool Update(GameTime gameTime, Game1 game);
        bool Draw(GameTime gameTime, Game1 game);
    }

    public enum InputType
    {
        None,
        GamePad,
        Keyboard,
        Mouse
    }
    public enum MouseButtons
    {
        LeftMouse, 
        RightMouse,
        MiddleMouse,
        X1,
        X2,
        /// <summary>
        /// Scroll directions sit beside the real buttons, so wheel movement can be bound the same
        /// way as a press.
        /// </summary>
        ScrollUp,
        ScrollDown,
        NavigateBack,
        NavigateForward
    }
}
