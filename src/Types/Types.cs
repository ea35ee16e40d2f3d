/*
 * Declares the small data types passed between the program's parts: choices, devices, file
 * reservations, hotkey bindings and errors, naming requests, recording results and captured sample
 * chunks. CueInterval is the only one that computes anything, deriving its end position from its
 * sample buffer.
 */
using PerfectAudioshots.Audio;

namespace PerfectAudioshots.Types;

public sealed record Choice<T>(T Value, string Title);

public sealed class CueInterval
{
    public CueInterval(string deviceId, long start, float[] samples, float leftGain, float rightGain)
    {
        DeviceId = deviceId;
        Start = start;
        Samples = samples;
        LeftGain = leftGain;
        RightGain = rightGain;
        // Samples are read as two floats per frame, so 960 floats give 480 frames, which
        // AudioClock.FromFrames converts before adding to Start; an odd length drops its last
        // float.
        End = start + AudioClock.FromFrames(samples.Length / 2);
    }

    public string DeviceId { get; }
    public long Start { get; }
    public float[] Samples { get; }
    public float LeftGain { get; }
    public float RightGain { get; }
    public long End { get; internal set; }
    public bool IsFinished { get; internal set; }
}

public sealed record DeviceInfo(string? Id, string Name);

public sealed record FileReservation(IReadOnlyList<string> Paths, string Folder, string? Warning);

public readonly record struct FrameSpan(long First, long Last);

public sealed record HotkeyBinding
{
    public int Key { get; init; }
    public HotkeyModifiers Modifiers { get; init; }
    public HotkeyMode Mode { get; init; }
    public bool IsAssigned => Key != 0;
    /// <summary>
    /// Unlike record equality, this compares only Key and Modifiers and ignores Mode, so two
    /// bindings with different modes still clash.
    /// </summary>
    public bool SameKeys(HotkeyBinding other) => Key == other.Key && Modifiers == other.Modifiers;
}

public sealed record HotkeyError(HotkeyAction Action, HotkeyBinding Binding, string Message);

public sealed class NameRequest
{
    public NameRequest(RecordingResult result, string title, string detail)
    {
        Result = result;
        Title = title;
        Detail = detail;
    }

    /// <summary>
    /// Result can be replaced after construction, while Title and Detail stay fixed.
    /// </summary>
    public RecordingResult Result { get; set; }
    public string Title { get; }
    public string Detail { get; }
}

public sealed record PrefixSnapshot(float[] Frames, long End);

public sealed record RecordingResult(IReadOnlyList<string> Files, TimeSpan Duration, string? Warning)
{
    public int LimitMinutes { get; init; }
}

public readonly record struct SampleChunk(CaptureKind Kind, float[]? Data, int Count, long Timestamp);
