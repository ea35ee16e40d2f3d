using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Индикатор уровня: подписан на источник и запоминает наибольший пик между опросами.
/// </summary>
public sealed class LevelMonitor : IFrameConsumer, IDisposable
{
    private readonly object _lock = new();
    private IDisposable? _subscription;
    private float _peak;

    private LevelMonitor()
    {
    }

    /// <summary>Подписывается на источник; если устройство не запускается, возвращает null.</summary>
    public static LevelMonitor? TryStart(IAudioSource source)
    {
        var monitor = new LevelMonitor();
        try
        {
            monitor._subscription = source.Subscribe(monitor);
            return monitor;
        }
        catch (Exception exception)
        {
            var title = source.Kind == CaptureKind.Output ? "аудиокарта" : "микрофон";
            Log.Warn($"Индикатор уровня недоступен ({title}): {exception.Message}");
            return null;
        }
    }

    /// <summary>Наибольший модуль отсчёта с прошлого вызова; после чтения пик снова 0.</summary>
    public float TakePeak()
    {
        lock (_lock)
        {
            var peak = _peak;
            _peak = 0f;
            return peak;
        }
    }

    public void OnFrames(ReadOnlySpan<float> frames, long timestamp)
    {
        var peak = 0f;
        foreach (var sample in frames)
            peak = Math.Max(peak, Math.Abs(sample));
        lock (_lock)
            _peak = Math.Max(_peak, peak);
    }

    /// <summary>Тишина пик не поднимает.</summary>
    public void OnSilence(long frames, long timestamp)
    {
    }

    public void OnSourceFailed(string message) => Log.Warn("Индикатор уровня остановлен: " + message);

    public void Dispose() => Interlocked.Exchange(ref _subscription, null)?.Dispose();
}
