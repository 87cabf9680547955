/*
 * Entry point that starts the game by calling OpacsGame.Run with OpacsGame as the type to
 * run.
 */
using Microsoft.Xna.Framework;

namespace PeltaTro
{
    /// <summary>
    /// The main program entry point for the game
    /// </summary>
    class Program
    {
        /// <summary>
        /// The main entry point for the program/game
        /// </summary>
        /// <param name="args">Any args set with the game startup</param>
        public static void Main(string[] args)
        {
            OpacsGame.Run<OpacsGame>();
        }
    }
}
