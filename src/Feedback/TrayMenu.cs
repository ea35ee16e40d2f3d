/*
 * Builds a native popup menu from the given items, shows it at the cursor for the given window,
 * and returns the chosen item's Id, or zero if nothing is chosen. Show creates the menu, fills it
 * through Append, then tracks it, and the finally block destroys the menu handle even if a call
 * throws.
 */
using System.Collections.Generic;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Feedback
{
    public static class TrayMenu
    {
        public static int Show(nint window, IReadOnlyList<TrayMenuItem> items)
        {
            nint menu = NativeMethods.CreatePopupMenu();

            try
            {
                foreach (TrayMenuItem item in items)
                    Append(menu, item);

                NativeMethods.GetCursorPos(out NativeMethods.NativePoint point);
                // The window must be in the foreground so that clicking elsewhere closes the menu.
                NativeMethods.SetForegroundWindow(window);
                // Follows the system's menu drop alignment: a nonzero setting right-aligns the
                // menu at the cursor.
                uint right = NativeMethods.GetSystemMetrics(NativeMethods.SmMenuDropAlignment) != 0
                    ? NativeMethods.TpmRightAlign
                    : 0;
                uint flags = NativeMethods.TpmReturnCmd | NativeMethods.TpmNoNotify | NativeMethods.TpmBottomAlign
                    | NativeMethods.TpmRightButton | right;
                int command = NativeMethods.TrackPopupMenuEx(menu, flags, point.X, point.Y, window, nint.Zero);
                // Posting a null message after tracking helps the menu dismiss cleanly.
                NativeMethods.PostMessage(window, NativeMethods.WmNull, nint.Zero, nint.Zero);
                return command;
            }
            finally
            {
                NativeMethods.DestroyMenu(menu);
            }
        }

        private static void Append(nint menu, TrayMenuItem item)
        {
            // An Id of zero marks a separator; with TpmReturnCmd, TrackPopupMenuEx also returns zero
            // when nothing is chosen.
            if (item.Id == 0)
            {
                NativeMethods.AppendMenu(menu, NativeMethods.MfSeparator, nuint.Zero, null);
                return;
            }

            // The tab-separated shortcut is drawn in the menu's right column.
            string text = item.Shortcut.Length > 0
                ? item.Text + "\t" + item.Shortcut
                : item.Text;
            uint flags = NativeMethods.MfString | (item.Enabled ? 0u : NativeMethods.MfGrayed);
            NativeMethods.AppendMenu(menu, flags, (nuint)item.Id, text);
            // Makes this item the menu's default item, which the menu draws in bold.
            if (item.Bold)
                NativeMethods.SetMenuDefaultItem(menu, (uint)item.Id, 0);
        }
    }
}
