using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CursorCat
{
    /// <summary>
    /// The cat's size follows the system pointer size. The size setting is in tenths of it.
    /// </summary>
    internal static class CursorSizing
    {
        public static int GetPointerPixelSize()
        {
            // The user's pointer-size setting wins where it is stored. Without it the system
            // reports its standard pointer size.
            object baseSize = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors", "CursorBaseSize", null);
            if (baseSize is int && (int)baseSize > 0) return (int)baseSize;
            return SystemInformation.CursorSize.Height;
        }

        public static int CatPixelSize(int pointer)
        {
            return CatPixelSize(pointer, 8);
        }

        public static int CatPixelSize(int pointer, int tenths)
        {
            return (int)Math.Round(pointer * tenths / 10.0, MidpointRounding.AwayFromZero);
        }
    }
}
