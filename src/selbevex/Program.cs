using System;

namespace selbevex
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            using (var game = new Game1())
            {
                game.Run();
            }
        }

        /// <summary>
        /// Shows the error on screen and writes it to the console.
        /// </summary>
        public static void HandleError(Exception e)
        {
            Console.Error.WriteLine(e);
            Messaging.NewMessage("Error", e.Message, AlertTypes.exclamation);
        }
    }
}
