/*
 * Registers global hotkeys with Windows against the handle of a MessageWindow and turns the
 * WM_HOTKEY messages that arrive there into Pressed events carrying the bound action. Apply
 * replaces the whole binding set, and Suspend and Resume remove and restore the registrations.
 * _active maps each successfully registered Windows id back to its action. OnMessage consults only
 * that map, so an action whose registration failed or is suspended never fires.
 */
using System.Runtime.InteropServices;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Hotkeys;

public sealed class HotkeyManager : IDisposable
{
    /// <summary>
    /// MOD_NOREPEAT, ORed into every registration so that holding the keys down does not produce
    /// repeated hotkey messages.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private readonly MessageWindow _window;
    /// <summary>
    /// Windows hotkey id to action, holding only registrations that succeeded and are currently
    /// live.
    /// </summary>
    private readonly Dictionary<int, HotkeyAction> _active = [];
    /// <summary>
    /// Last applied bindings, kept while suspended so that Resume can register them again.
    /// </summary>
    private Dictionary<HotkeyAction, HotkeyBinding> _bindings = [];
    private bool _suspended;

    public HotkeyManager(MessageWindow window)
    {
        _window = window;
        _window.Message += OnMessage;
    }

    public event Action<HotkeyAction>? Pressed;

    public IReadOnlyList<HotkeyError> Apply(IReadOnlyDictionary<HotkeyAction, HotkeyBinding> bindings)
    {
        // Old registrations are removed before the new set replaces the bindings, so an action
        // dropped from the new set does not stay registered.
        UnregisterAll();
        _bindings = new Dictionary<HotkeyAction, HotkeyBinding>(bindings);
        // While suspended, the new bindings are only stored and no errors are reported; Resume
        // registers them later and reports any failures then.
        return _suspended ? [] : RegisterAll();
    }

    public void Suspend()
    {
        if (_suspended)
            return;
        _suspended = true;
        UnregisterAll();
    }

    public IReadOnlyList<HotkeyError> Resume()
    {
        if (!_suspended)
            return [];
        _suspended = false;
        return RegisterAll();
    }

    /// <summary>
    /// Checks whether a binding could be registered right now by registering it under a fixed id
    /// that RegisterAll never puts in _active, then removing it at once. Returns null on success or
    /// a readable reason on failure.
    /// </summary>
    public string? Probe(HotkeyBinding binding)
    {
        if (!Register(45056, binding))
            return Describe(Marshal.GetLastWin32Error());
        NativeMethods.UnregisterHotKey(_window.Handle, 45056);
        return null;
    }

    public void Dispose()
    {
        // Unregisters before unhooking. The window is not disposed here, since it was passed in
        // from outside.
        UnregisterAll();
        _window.Message -= OnMessage;
    }

    private List<HotkeyError> RegisterAll()
    {
        var errors = new List<HotkeyError>();
        foreach (var (action, binding) in _bindings)
        {
            if (!binding.IsAssigned)
                continue;

            // Ids are the action's enum value plus one, so action 0 gets id 1 and action 3 gets id
            // 4.
            var id = (int)action + 1;
            if (Register(id, binding))
                _active[id] = action;
            else
            {
                var detail = Describe(Marshal.GetLastWin32Error());
                errors.Add(new HotkeyError(action, binding, detail));
                Log.Warn("Клавиша " + HotkeyNames.Format(binding) + " не зарегистрирована: " + detail);
            }
        }
        return errors;
    }

    private void UnregisterAll()
    {
        foreach (var id in _active.Keys)
            NativeMethods.UnregisterHotKey(_window.Handle, id);
        _active.Clear();
    }

    private void OnMessage(int message, nint wParam, nint lParam, ref bool handled)
    {
        // Ignores other messages and any hotkey id not in _active, and leaves handled untouched so
        // that other subscribers still see those messages.
        if (message != NativeMethods.WmHotkey || !_active.TryGetValue(wParam.ToInt32(), out var action))
            return;
        handled = true;
        Pressed?.Invoke(action);
    }

    private bool Register(int id, HotkeyBinding binding) =>
        NativeMethods.RegisterHotKey(_window.Handle, id, (uint)binding.Modifiers | ModNoRepeat, (uint)binding.Key);

    /// <summary>
    /// Reads the Win32 last error. The already-registered code becomes a message saying another
    /// program holds the combination; any other code becomes a generic Windows error that includes
    /// the number.
    /// </summary>
    private static string Describe(int error) => error switch
    {
        NativeMethods.ErrorHotkeyAlreadyRegistered => "сочетание занято другой программой",
        _ => "ошибка Windows " + error,
    };
}
