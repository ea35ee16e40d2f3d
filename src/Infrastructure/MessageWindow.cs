/*
 * Creates a zero-size popup tool window through WPF's HwndSource and forwards every message it
 * receives to the Message subscribers, which share one handled flag passed by reference. The hook
 * always returns zero; a subscriber that sets handled stops further processing of that message.
 */
using System.Windows.Interop;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Infrastructure;

public sealed class MessageWindow : IDisposable
{
    private const int WsPopup = unchecked((int)0x80000000);
    private readonly HwndSource _source;

    public MessageWindow()
    {
        var parameters = new HwndSourceParameters("Perfect Audioshots")
        {
            WindowStyle = WsPopup,
            ExtendedWindowStyle = NativeMethods.WsExToolWindow,
            Width = 0,
            Height = 0
        };
        _source = new HwndSource(parameters);
        _source.AddHook(Hook);
    }

    public nint Handle => _source.Handle;

    public event MessageHook? Message;

    public void Dispose()
    {
        _source.RemoveHook(Hook);
        _source.Dispose();
    }

    private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        Message?.Invoke(message, wParam, lParam, ref handled);
        return nint.Zero;
    }
}
