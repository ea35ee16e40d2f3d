using System.Windows;
using System.Windows.Interop;
using PerfectAudioshots.Infrastructure.Interop;

namespace PerfectAudioshots.Infrastructure;

/// <summary>Asks the desktop window manager to round a window's corners.</summary>
public static class WindowCorners
{
    /// <summary>
    /// Requests rounded corners for a window that already has a handle. Systems without the
    /// attribute (before Windows 11) answer with an error HRESULT or lack the export, and the
    /// window then keeps its square corners.
    /// </summary>
    public static void Round(Window window)
    {
        var preference = NativeMethods.DwmcpRound;
        try
        {
            _ = NativeMethods.DwmSetWindowAttribute(new WindowInteropHelper(window).Handle,
                NativeMethods.DwmaWindowCornerPreference, ref preference, sizeof(int));
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
