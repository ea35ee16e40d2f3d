/*
 * Enums shared across the program for settings, commands, capture sources, hotkeys, recording
 * state and tray icon display.
 */
namespace PerfectAudioshots.Types;

public enum AfterRecordAction { Nothing, OpenFolder, OpenFile, OpenInProgram }

public enum AppCommandKind { Run, Autostart, ShowSettings, Toggle, Start, Stop, SaveBuffer, Exit, Invalid }

public enum AudioFileFormat { Wav, Mp3, M4a, Flac }

public enum CaptureKind { Output, Input }

public enum HotkeyAction { RecordOutput, RecordInput, RecordBoth, SaveBuffer }

public enum HotkeyMode { Toggle, Hold }

/// <summary>
/// Flags lets hotkey modifiers combine bitwise, so Control with Shift is stored as 6.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0, Alt = 1, Control = 2, Shift = 4, Win = 8,
}

public enum OsdCorner { TopRight, TopLeft, BottomRight, BottomLeft }

public enum PcmSampleType { Float32, Int16, Int24, Int32 }

public enum RecorderState { Idle, Starting, Recording }

public enum RecordingMode { Output, Input, Both }

public enum SoundCue { Start, Stop, Saved, Error }

public enum StopReason { User, Limit, Failure, Exit, Cancel }

public enum TrayIconKind { Idle, IdleBuffer, RecordingOutput, RecordingInput, RecordingBoth }
