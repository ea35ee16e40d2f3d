using System.Diagnostics;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Монотонные часы записи в тиках по 100 нс и перевод между тиками и кадрами при 48 кГц.
/// </summary>
public static class AudioClock
{
    public const long TicksPerSecond = 10_000_000;

    public static long Now
    {
        get
        {
            var ticks = Stopwatch.GetTimestamp();
            var frequency = Stopwatch.Frequency;
            // Whole seconds and the remainder are scaled separately, so that ticks × 10^7 cannot
            // overflow on high Stopwatch frequencies.
            return ticks / frequency * TicksPerSecond + ticks % frequency * TicksPerSecond / frequency;
        }
    }

    /// <summary>Длительность кадров в тиках при 48 кГц.</summary>
    public static long FromFrames(long frames)
    {
        return frames * TicksPerSecond / AudioFormat.SampleRate;
    }

    /// <summary>Тики в кадры с округлением до ближайшего.</summary>
    public static long ToFrames(long ticks)
    {
        var scaled = ticks * AudioFormat.SampleRate;
        var halfStep = TicksPerSecond / 2;
        // Rounds half away from zero on both signs; for example, 104 ticks give 0.4992 of a frame,
        // which rounds to 0.
        return scaled >= 0
            ? (scaled + halfStep) / TicksPerSecond
            : -((halfStep - scaled) / TicksPerSecond);
    }
}
