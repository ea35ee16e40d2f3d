using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Сигналы, сыгранные программой, по устройствам вывода: захват петлёй по ним находит
/// и вычитает свои сигналы. Сигналы начинаются и завершаются в потоках пула, читаются
/// в потоках захвата.
/// </summary>
public sealed class CueRegistry
{
    /// <summary>Завершённый сигнал старше этого уже не придёт с захватом и забывается.</summary>
    private const long KeepTicks = 60 * AudioClock.TicksPerSecond;

    private readonly object _lock = new();
    private readonly List<CueInterval> _cues = [];

    /// <summary>Регистрирует сигнал прямо перед воспроизведением на устройстве.</summary>
    public CueInterval Begin(string deviceId, long start, float[] samples, float leftGain, float rightGain)
    {
        var interval = new CueInterval(deviceId, start, samples, leftGain, rightGain);
        lock (_lock)
        {
            _cues.RemoveAll(cue => cue.IsFinished && cue.End < start - KeepTicks);
            _cues.Add(interval);
        }
        return interval;
    }

    /// <summary>Отмечает конец воспроизведения.</summary>
    public void Finish(CueInterval interval, long end)
    {
        lock (_lock)
        {
            interval.End = end;
            interval.IsFinished = true;
        }
    }

    /// <summary>
    /// Signals on the device that reach into [from, to), with End and IsFinished read under the
    /// lock; an unfinished signal counts as lasting until it finishes.
    /// </summary>
    internal List<(CueInterval Cue, long End, bool Finished)> Overlapping(string deviceId, long from, long to)
    {
        lock (_lock)
            return [.. _cues
                .Where(cue => cue.DeviceId == deviceId && cue.Start < to && (!cue.IsFinished || cue.End > from))
                .Select(cue => (cue, cue.End, cue.IsFinished))];
    }
}
