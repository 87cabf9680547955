/*
 * Names the two message box styles: acknowledge, or yes/no.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PeltaTro.Screens
{
    public enum MessageBoxType { Acknowledge = 0, YesNo = 1 }
}
