/*
 * Event data wrapping the ExitBox given to the constructor; there is no setter, and a null
 * argument is not rejected.
 */
using System;
using Microsoft.Xna.Framework;
using OpacsData;

namespace PeltaTro.Elements
{
    public class LevelExitArgs : EventArgs
    {
        ExitBox exitBox;

        public ExitBox ExitBox
        {
            get { return exitBox; }
        }

        public LevelExitArgs(ExitBox e)
        {
            exitBox = e;
        }
    }
}
