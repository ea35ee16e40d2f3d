using System.Runtime.InteropServices;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Infrastructure.Interop;

namespace PerfectAudioshots.Feedback;

/// <summary>
/// The program's icon in the notification area. Its callbacks arrive on the message window in the
/// version 4 form: the event in the low word of lParam.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = NativeMethods.WmApp + 1;
    private const int TipLength = 127;
    private readonly MessageWindow _window;
    /// <summary>Explorer broadcasts this message when the taskbar is created again after a restart.</summary>
    private readonly int _taskbarCreated = NativeMethods.RegisterWindowMessage("TaskbarCreated");
    private nint _icon;
    private string _tooltip = "";
    private bool _added;

    public TrayIcon(MessageWindow window)
    {
        _window = window;
        _window.Message += OnMessage;
    }

    public event Action? Click;
    public event Action? MenuRequested;
    public event Action? Recreated;

    public void Update(nint icon, string tooltip)
    {
        _icon = icon;
        _tooltip = tooltip.Length > TipLength ? tooltip[..TipLength] : tooltip;
        if (!_added)
            Add();
        else
        {
            var data = Data();
            NativeMethods.ShellNotifyIcon(NativeMethods.NimModify, ref data);
        }
    }

    public void Dispose()
    {
        _window.Message -= OnMessage;
        if (!_added)
            return;
        var data = Data();
        NativeMethods.ShellNotifyIcon(NativeMethods.NimDelete, ref data);
        _added = false;
    }

    private void Add()
    {
        var data = Data();
        _added = NativeMethods.ShellNotifyIcon(NativeMethods.NimAdd, ref data);
        if (!_added)
        {
            Log.Warn("Не удалось добавить значок в область уведомлений.");
            return;
        }
        data.TimeoutOrVersion = NativeMethods.NotifyIconVersion4;
        NativeMethods.ShellNotifyIcon(NativeMethods.NimSetVersion, ref data);
    }

    private NativeMethods.NotifyIconData Data() => new()
    {
        Size = Marshal.SizeOf<NativeMethods.NotifyIconData>(),
        Window = _window.Handle,
        Id = 1,
        // Version 4 hides the standard tooltip unless NIF_SHOWTIP is set.
        Flags = NativeMethods.NifMessage | NativeMethods.NifIcon | NativeMethods.NifTip | NativeMethods.NifShowTip,
        CallbackMessage = CallbackMessage,
        Icon = _icon,
        Tip = _tooltip,
    };

    private void OnMessage(int message, nint wParam, nint lParam, ref bool handled)
    {
        // The old icon went with the old Explorer; it is added again only if it was shown before.
        if (message == _taskbarCreated && _icon != nint.Zero)
        {
            Log.Info("Панель задач перезапущена, значок добавлен заново.");
            Add();
            Recreated?.Invoke();
            return;
        }
        if (message != CallbackMessage)
            return;
        handled = true;
        switch ((int)(lParam & 0xFFFF))
        {
            case NativeMethods.NinSelect or NativeMethods.NinKeySelect:
                Click?.Invoke();
                break;
            case NativeMethods.WmContextMenu:
                MenuRequested?.Invoke();
                break;
        }
    }
}
