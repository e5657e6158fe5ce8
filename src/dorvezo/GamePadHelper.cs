using Microsoft.Xna.Framework.Input;

namespace dorvezo
{
    public static class GamePadHelper
    {
        public enum ThumbStick
        {
            Left,
            Right
        }

        /// <summary>
        /// The stick's Y cubed and scaled as the mixer's stick input is, so small moves make fine
        /// steps: full deflection gives 0.025.
        /// </summary>
        public static float RampedStick(GamePadState state, ThumbStick stick)
        {
            var y = stick == ThumbStick.Left ? state.ThumbSticks.Left.Y : state.ThumbSticks.Right.Y;
            return y * y * y * 0.025f;
        }
    }
}
