/*
 * Holds every user setting as a tree of sections with settable properties. Each section is created
 * with its defaults, so a new AppSettings is the configuration a new user gets. HotkeySettings
 * keeps one binding per recording action and maps a HotkeyAction to it through Get. The other
 * sections are plain values read elsewhere.
 */
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Settings;

/// <summary>
/// Все настройки программы, как они лежат в settings.json. Значения по умолчанию — то, что
/// получает новый пользователь.
/// </summary>
public sealed class AppSettings
{
    public int Version { get; set; } = 1;
    public HotkeySettings Hotkeys { get; set; } = new();
    public DeviceSettings Devices { get; set; } = new();
    public SaveSettings Saving { get; set; } = new();
    public FeedbackSettings Feedback { get; set; } = new();
    public BufferSettings Buffer { get; set; } = new();
    public LimitSettings Limits { get; set; } = new();
}

public sealed class HotkeySettings
{
    /// <summary>
    /// Windows virtual-key code of F9. The defaults step through the next codes, so Output gets
    /// Ctrl+Alt+F9, Input Ctrl+Alt+F10, Both Ctrl+Alt+F11 and Buffer Ctrl+Alt+F12.
    /// </summary>
    private const int VkF9 = 0x78;

    public HotkeyBinding Output { get; set; } = Default(VkF9);
    public HotkeyBinding Input { get; set; } = Default(VkF9 + 1);
    public HotkeyBinding Both { get; set; } = Default(VkF9 + 2);
    public HotkeyBinding Buffer { get; set; } = Default(VkF9 + 3);

    /// <summary>
    /// The default arm covers RecordOutput and any other value, so an action not listed here reads
    /// the Output binding rather than failing.
    /// </summary>
    public HotkeyBinding Get(HotkeyAction action) => action switch
    {
        HotkeyAction.RecordInput => Input,
        HotkeyAction.RecordBoth => Both,
        HotkeyAction.SaveBuffer => Buffer,
        _ => Output
    };

    /// <summary>
    /// Called once per property, so each action starts with its own binding object. All of them
    /// share the Ctrl+Alt modifiers, and Mode is left at its default value.
    /// </summary>
    private static HotkeyBinding Default(int key) =>
        new() { Key = key, Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Alt };
}

/// <summary>Устройства записи; null — устройство по умолчанию.</summary>
public sealed class DeviceSettings
{
    public string? Output { get; set; }
    public string? Input { get; set; }
    public double InputGainDb { get; set; }
    public bool SeparateTracks { get; set; }
}

public sealed class SaveSettings
{
    public string Folder { get; set; } = AppPaths.DefaultRecordsFolder;
    public string Prefix { get; set; } = "";
    public AudioFileFormat Format { get; set; } = AudioFileFormat.Wav;
    public int Mp3Bitrate { get; set; } = 192;
    public int AacBitrate { get; set; } = 160;
    public AfterRecordAction AfterRecord { get; set; } = AfterRecordAction.Nothing;
    public bool AskName { get; set; } = true;
    public string Program { get; set; } = "";
}

public sealed class FeedbackSettings
{
    public bool Sound { get; set; } = true;
    public int SoundVolume { get; set; } = 50;
    public bool Overlay { get; set; } = true;
    public OsdCorner Corner { get; set; } = OsdCorner.TopRight;
    public bool SavedNotice { get; set; } = true;
}

public sealed class BufferSettings
{
    public bool Enabled { get; set; }
    public int Seconds { get; set; } = 30;
    public bool Prepend { get; set; }
}

/// <summary>Ограничение длины записи; 0 — без ограничения.</summary>
public sealed class LimitSettings
{
    public int MaxMinutes { get; set; }
}
