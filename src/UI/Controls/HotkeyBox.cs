using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PerfectAudioshots.Hotkeys;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.UI.Controls;

/// <summary>
/// A read-only box that takes a key combination: a click or focus starts editing, the first key
/// that is not a modifier becomes the binding, Backspace or Delete clears it, Esc or leaving the
/// box cancels. Plain Tab and Shift+Tab end editing and move on as in any other field.
/// </summary>
public sealed class HotkeyBox : TextBox
{
    private const string Unassigned = "Не назначено";

    public static readonly DependencyProperty HotkeyProperty = DependencyProperty.Register(
        nameof(Hotkey), typeof(HotkeyBinding), typeof(HotkeyBox),
        new FrameworkPropertyMetadata(new HotkeyBinding(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (box, _) => ((HotkeyBox)box).ShowHotkey()));

    public HotkeyBox()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        Cursor = Cursors.Hand;
        InputMethod.SetIsInputMethodEnabled(this, false);
        ShowHotkey();
    }

    /// <summary>Raised when the box starts waiting for keys.</summary>
    public event Action<HotkeyBox>? EditingStarted;

    /// <summary>Raised when the box stops waiting for keys, with or without a new binding.</summary>
    public event Action<HotkeyBox>? EditingFinished;

    /// <summary>Raised after a combination was entered or cleared.</summary>
    public event Action<HotkeyBox>? HotkeyEntered;

    public HotkeyBinding Hotkey
    {
        get => (HotkeyBinding)GetValue(HotkeyProperty);
        set => SetValue(HotkeyProperty, value);
    }

    /// <summary>Whether the box is waiting for a key combination.</summary>
    public bool IsEditing { get; private set; }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        StartEditing();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        FinishEditing();
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Handled so the click does not select text; focus then starts editing, or the click does
        // when the box already has focus.
        e.Handled = true;
        if (IsKeyboardFocused)
            StartEditing();
        else
            Focus();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Tab && (Keyboard.Modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
            FinishEditing();
        if (!IsEditing)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        e.Handled = true;
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
        switch (key)
        {
            case Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin:
                // Modifiers wait for the key they are held with.
                return;
            case Key.Escape:
                FinishEditing();
                return;
            case Key.Back or Key.Delete:
                Hotkey = Hotkey with { Key = 0, Modifiers = HotkeyModifiers.None };
                HotkeyEntered?.Invoke(this);
                return;
        }
        // WPF's ModifierKeys bits (Alt 1, Control 2, Shift 4, Windows 8) are the same as
        // HotkeyModifiers'.
        Hotkey = Hotkey with
        {
            Key = KeyInterop.VirtualKeyFromKey(key),
            Modifiers = (HotkeyModifiers)Keyboard.Modifiers,
        };
        IsEditing = false;
        EditingFinished?.Invoke(this);
        HotkeyEntered?.Invoke(this);
    }

    private void StartEditing()
    {
        if (IsEditing)
            return;
        IsEditing = true;
        EditingStarted?.Invoke(this);
    }

    private void FinishEditing()
    {
        if (!IsEditing)
            return;
        IsEditing = false;
        EditingFinished?.Invoke(this);
    }

    private void ShowHotkey() => Text = Hotkey.IsAssigned ? HotkeyNames.Format(Hotkey) : Unassigned;
}
