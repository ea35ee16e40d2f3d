using PerfectAudioshots.Types;

namespace PerfectAudioshots.Hotkeys;

/// <summary>
/// Text of a hotkey for menus, status lines and hotkey boxes, such as "Ctrl+Shift+R".
/// </summary>
public static class HotkeyNames
{
    /// <summary>
    /// Empty for an unassigned binding, else the modifiers in the order Ctrl, Alt, Shift, Win and
    /// the key, joined by "+".
    /// </summary>
    public static string Format(HotkeyBinding binding)
    {
        if (!binding.IsAssigned)
            return "";
        List<string> parts = [];
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(KeyName(binding.Key));
        return string.Join("+", parts);
    }

    /// <summary>The name of a virtual-key code; an unknown code is shown as its number.</summary>
    private static string KeyName(int key) => key switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (key - 0x60),
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F),
        0x6A => "Num*",
        0x6B => "Num+",
        0x6D => "Num-",
        0x6E => "Num.",
        0x6F => "Num/",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x13 => "Pause",
        0x14 => "CapsLock",
        0x1B => "Esc",
        0x20 => "Space",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x23 => "End",
        0x24 => "Home",
        0x2C => "PrintScreen",
        0x2D => "Insert",
        0x2E => "Delete",
        0x90 => "NumLock",
        0x91 => "ScrollLock",
        0xAD => "Mute",
        0xAE => "VolumeDown",
        0xAF => "VolumeUp",
        0xB0 => "NextTrack",
        0xB1 => "PrevTrack",
        0xB2 => "MediaStop",
        0xB3 => "PlayPause",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => key.ToString(),
    };
}
