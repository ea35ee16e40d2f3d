using System.Collections.Generic;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Feedback
{
    public static class TrayMenu
    {
        private const int SM_MENUDROPALIGNMENT = 40;

        private const uint TPM_RIGHTBUTTON = 0x0002;
        private const uint TPM_RIGHTALIGN = 0x0008;
        private const uint TPM_BOTTOMALIGN = 0x0020;
        private const uint TPM_NONOTIFY = 0x0080;
        private const uint TPM_RETURNCMD = 0x0100;

        private const uint MF_STRING = 0x0000;
        private const uint MF_GRAYED = 0x0001;
        private const uint MF_SEPARATOR = 0x0800;

        public static int Show(nint window, IReadOnlyList<TrayMenuItem> items)
        {
            nint menu = NativeMethods.CreatePopupMenu();

            try
            {
                foreach (TrayMenuItem item in items)
                    Append(menu, item);

                NativeMethods.GetCursorPos(out NativeMethods.NativePoint point);
                // The owner window must be in the foreground, or the popup stays open when the
                // user clicks elsewhere.
                NativeMethods.SetForegroundWindow(window);
                // Honour the user's right-handed menu alignment setting.
                uint right = NativeMethods.GetSystemMetrics(SM_MENUDROPALIGNMENT) != 0
                    ? TPM_RIGHTALIGN
                    : 0;
                uint flags = TPM_RETURNCMD | TPM_NONOTIFY | TPM_BOTTOMALIGN | TPM_RIGHTBUTTON | right;
                int command = NativeMethods.TrackPopupMenuEx(menu, flags, point.X, point.Y, window, nint.Zero);
                // Posting a message after the menu closes makes the window process input again, so
                // a later right-click on the tray icon opens the menu on the first click.
                NativeMethods.PostMessage(window, 0, nint.Zero, nint.Zero);
                return command;
            }
            finally
            {
                NativeMethods.DestroyMenu(menu);
            }
        }

        private static void Append(nint menu, TrayMenuItem item)
        {
            // An Id of zero marks a separator; TRY_RETURNCMD also returns zero when nothing is
            // chosen.
            if (item.Id == 0)
            {
                NativeMethods.AppendMenu(menu, MF_SEPARATOR, nuint.Zero, null);
                return;
            }

            // A tab makes Windows right-align the shortcut text in its own column.
            string text = item.Shortcut.Length > 0
                ? item.Text + "\t" + item.Shortcut
                : item.Text;
            uint flags = MF_STRING | (item.Enabled ? 0u : MF_GRAYED);
            NativeMethods.AppendMenu(menu, flags, (nuint)item.Id, text);
            if (item.Bold)
                NativeMethods.SetMenuDefaultItem(menu, (uint)item.Id, 0);
        }
    }
}
