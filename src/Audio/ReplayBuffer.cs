using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Буфер последних секунд: держит в кольце последние секунды звука источника вывода,
/// чтобы сохранить их отдельно или поставить перед началом записи.
/// </summary>
public sealed class ReplayBuffer : IDisposable
{
    /// <summary>Одна настройка за раз: подписка и отписка не перемешиваются.</summary>
    private readonly object _configureLock = new();
    private readonly object _lock = new();

    private RingConsumer? _consumer;
    private IAudioSource? _source;
    private IDisposable? _subscription;
    private bool _receiving;
    private bool _failed;

    /// <summary>Буфер включён и подписан на источник.</summary>
    public bool IsEnabled
    {
        get
        {
            lock (_lock)
                return _subscription is not null;
        }
    }

    /// <summary>Звук поступает, источник не отказал.</summary>
    public bool IsActive
    {
        get
        {
            lock (_lock)
                return IsActiveLocked;
        }
    }

    private bool IsActiveLocked => _subscription is not null && _receiving && !_failed;

    /// <summary>Изменилось IsEnabled или IsActive; вызывается из любого потока.</summary>
    public event Action? StateChanged;

    /// <summary>
    /// Включает или выключает буфер. Подписка идёт в потоке пула, потому что запуск устройства
    /// может заблокировать поток; ошибка устройства достаётся вызывающему.
    /// </summary>
    public Task ConfigureAsync(bool enabled, int seconds, IAudioSource source) =>
        Task.Run(() => Configure(enabled, seconds, source));

    /// <summary>
    /// Последние секунды кольца, если output — источник этого буфера и звук поступает, иначе null.
    /// RecordingSession вызывает это при подписке на тот же источник.
    /// </summary>
    public PrefixSnapshot? TakePrefix(IAudioSource output, int seconds)
    {
        RingConsumer? consumer;
        lock (_lock)
            consumer = IsActiveLocked && ReferenceEquals(output, _source) ? _consumer : null;
        return consumer?.Ring.TakeLast(seconds);
    }

    public void Dispose()
    {
        lock (_configureLock)
            Release();
    }

    private void Configure(bool enabled, int seconds, IAudioSource source)
    {
        lock (_configureLock)
        {
            if (!enabled)
            {
                if (Release())
                    Log.Info("Буфер последних секунд выключен.");
                return;
            }
            lock (_lock)
            {
                // The ring stays as it is unless its length or its source changes, or its source failed.
                if (_subscription is not null && !_failed && ReferenceEquals(_source, source) && _consumer?.Ring.Seconds == seconds)
                    return;
            }
            // The new ring subscribes before the old one leaves, so a running device is not
            // stopped and started again in between.
            var consumer = new RingConsumer(this, new RingBuffer(seconds));
            IDisposable subscription;
            try
            {
                subscription = source.Subscribe(consumer);
            }
            catch
            {
                Release();
                throw;
            }
            IDisposable? previous;
            lock (_lock)
            {
                previous = _subscription;
                _consumer = consumer;
                _source = source;
                _subscription = subscription;
                _receiving = false;
                _failed = false;
            }
            previous?.Dispose();
            Log.Info($"Буфер последних секунд включён: {seconds} с, {source.DeviceName}.");
            StateChanged?.Invoke();
        }
    }

    /// <summary>Отписывается и бросает кольцо; true, если было от чего отписаться.</summary>
    private bool Release()
    {
        IDisposable? subscription;
        lock (_lock)
        {
            subscription = _subscription;
            _subscription = null;
            _consumer = null;
            _source = null;
            _receiving = false;
            _failed = false;
        }
        if (subscription is null)
            return false;
        subscription.Dispose();
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>Первые кадры после подписки или после отказа источника делают буфер активным.</summary>
    private void OnReceived(RingConsumer consumer)
    {
        lock (_lock)
        {
            if (consumer != _consumer || (_receiving && !_failed))
                return;
            _receiving = true;
            _failed = false;
        }
        StateChanged?.Invoke();
    }

    private void OnSourceFailed(RingConsumer consumer, string message)
    {
        lock (_lock)
        {
            if (consumer != _consumer || _failed)
                return;
            _failed = true;
        }
        Log.Warn($"Буфер последних секунд не получает звук: {message}");
        StateChanged?.Invoke();
    }

    /// <summary>Получатель кадров одного кольца: после перенастройки старый пишет только в своё.</summary>
    private sealed class RingConsumer : IFrameConsumer
    {
        private readonly ReplayBuffer _owner;

        public RingConsumer(ReplayBuffer owner, RingBuffer ring)
        {
            _owner = owner;
            Ring = ring;
        }

        public RingBuffer Ring { get; }

        public void OnFrames(ReadOnlySpan<float> frames, long timestamp)
        {
            Ring.Write(frames, timestamp);
            _owner.OnReceived(this);
        }

        public void OnSilence(long frames, long timestamp)
        {
            Ring.WriteSilence(frames, timestamp);
            _owner.OnReceived(this);
        }

        public void OnSourceFailed(string message) => _owner.OnSourceFailed(this, message);
    }
}
