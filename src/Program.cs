using System;

namespace Xbox360Game1
{
    // The point of entry for a Windows program.
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Run the game inside an exception handler.
            try
            {
                // A using statement is used to ensure everything is disposed of at the end of the runtime.
                using (Game1 game = new Game1())
                {
                    game.Run();
                }
            }
            catch (Exception e)
            {
                // If the game fails, a separate game is run with the caught exception.
                using (ExceptionGame game = new ExceptionGame(e))
                {
                    game.Run();
                }
            }
        }
    }
}
