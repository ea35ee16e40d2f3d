/*
 * Runs shared WASAPI capture, with one CaptureSource for each kind and device key, created by
 * CaptureSources on first use and reused afterwards. A source starts its recorder with its first
 * subscriber and stops it when the last one leaves. Each recorder buffer is timestamped, converted
 * to float frames, volume-compensated for output capture and, for output capture only, passed
 * through a CueCanceller before being fanned out to the consumers. Holes in the timeline become
 * silence. An unexpected stop schedules restarts with a growing delay. All state, including the
 * calls into consumers, is guarded by one lock per source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Источник захвата со своим запущенным захватом. Все точки записи одного устройства
/// подключаются к нему, а не запускают каждая свою копию. Захват сам себя отключает,
/// когда больше не нужен, и заново включается, когда получатель снова появляется.
/// </summary>
public sealed class CaptureSource : IAudioSource
{
    /// <summary>
    /// Once this many restarts have failed, consumers receive OnSourceFailed and the counter
    /// resets.
    /// </summary>
    private const int MaxRestartAttempts = 8;
    /// <summary>Шаг задержки перезапуска, мс.</summary>
    private const int RestartStepMs = 300;
    /// <summary>
    /// Used both as the recorder buffer length and as the keeper stream latency.
    /// </summary>
    private const int BufferMilliseconds = 200;

    // AUDCLNT_E_DEVICE_IN_USE, AUDCLNT_E_DEVICE_INVALIDATED, AUDCLNT_E_SERVICE_NOT_RUNNING и E_ACCESSDENIED.
    private const int DeviceInUse = unchecked((int)0x8889000A);
    private const int DeviceInvalidated = unchecked((int)0x88890004);
    private const int ServiceNotRunning = unchecked((int)0x88890010);
    private const int AccessDenied = unchecked((int)0x80070005);

    private const string MicrophoneDenied =
        "Windows запрещает доступ к микрофону. Разрешите его в параметрах конфиденциальности.";

    /// <summary>Разрыв во времени сверх этого порога считается провалом захвата и заполняется тишиной.</summary>
    private const long GapThresholdTicks = 3 * TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Запас на доставку пакетов: заполняемый разрыв не длиннее времени между
    /// прибытиями пакетов с этим запасом.
    /// </summary>
    private const long ArrivalSlackTicks = 250 * TimeSpan.TicksPerMillisecond;

    /// <summary>Больше пяти минут тишины заполнять не надо — это уже потеря захвата, а не пауза.</summary>
    private const int MaxGapSeconds = 300;

    private readonly AudioDevices _devices;
    private readonly CueCanceller? _canceller;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced with a new array on every subscribe or unsubscribe, never modified in place.
    /// </summary>
    private IFrameConsumer[] _consumers = [];

    private WasapiRecorder? _capture;
    private WasapiPlayer? _keeper;
    private MMDevice? _device;
    private FrameConverter? _converter;
    private VolumeCompensation? _volume;
    private string? _activeId;
    private int _blockAlign;
    private int _deviceRate;
    /// <summary>
    /// Expected timestamp of the next packet, which is the previous timestamp plus that packet's
    /// duration; it is valid only while _hasTimeline is set.
    /// </summary>
    private long _nextQpc;
    /// <summary>
    /// AudioClock time at which the previous packet arrived; it bounds how much silence a gap may
    /// receive.
    /// </summary>
    private long _lastArrival;
    private bool _hasTimeline;
    private int _restartAttempt;
    /// <summary>
    /// While a delayed restart is queued, Subscribe does not start capture itself.
    /// </summary>
    private bool _restartPending;
    /// <summary>
    /// Reset at each start, so each capture session logs at most one consumer error.
    /// </summary>
    private bool _consumerErrorReported;

    public CaptureSource(AudioDevices devices, CueRegistry cues, CaptureKind kind, string? deviceId)
    {
        _devices = devices;
        // Only output (loopback) capture holds frames through a canceller; input capture delivers
        // directly.
        _canceller = kind == CaptureKind.Output ? new CueCanceller(cues) : null;
        Kind = kind;
        DeviceId = deviceId;
    }

    public CaptureKind Kind { get; }
    public string? DeviceId { get; }
    public string DeviceName { get; private set; } = "";
    public int DeviceChannels { get; private set; } = 2;
    public long FilledGapFrames { get; private set; }
    public bool IsCapturing { get { lock (_lock) return _capture is not null; } }
    private string KindTitle => Kind == CaptureKind.Output ? "аудиокарта" : "микрофон";

    public IDisposable Subscribe(IFrameConsumer consumer, Action? attached = null)
    {
        lock (_lock)
        {
            // С первым получателем временная шкала начинается заново: время без
            // получателей не считается провалом захвата.
            if (_consumers.Length == 0) _hasTimeline = false;
            // If Start throws, the exception leaves Subscribe before the consumer is added, so a
            // failed start leaves no subscriber behind.
            if (_capture is null && !_restartPending) Start();
            _consumers = [.._consumers, consumer];
            // The callback runs while the lock is still held, so no frame reaches the new consumer
            // before it returns.
            attached?.Invoke();
        }
        // Disposing the handle unsubscribes, and the last unsubscribe stops capture.
        return new DisposableAction(() => Unsubscribe(consumer));
    }

    /// <summary>
    /// Смена устройства по умолчанию: захват, который идёт по умолчанию,
    /// перезапускается на новом устройстве.
    /// </summary>
    public void OnDefaultDeviceChanged(string? deviceId)
    {
        lock (_lock)
        {
            // Only a running source that follows the default device reacts.
            if (DeviceId is not null || _capture is null) return;
            // A null id, meaning no default device now, still leads to a restart.
            if (deviceId is not null && deviceId == _activeId) return;
            Log.Info($"Устройство по умолчанию изменилось, захват перезапускается: {KindTitle}.");
            StopCapture();
            // A failed switch falls back to the regular delayed restart.
            try { Start(); }
            catch (Exception error)
            {
                Log.Warn($"Не удалось перейти на новое устройство: {error.Message}");
                ScheduleRestart();
            }
        }
    }

    private void Unsubscribe(IFrameConsumer consumer)
    {
        lock (_lock)
        {
            _consumers = [.._consumers.Where(item => item != consumer)];
            // The list is already empty here, so StopCapture discards any held frames instead of
            // delivering them.
            if (_consumers.Length == 0) StopCapture();
        }
    }

    private void Start()
    {
        // Захват запускается без контекста синхронизации вызывающего потока.
        var context = SynchronizationContext.Current;
        // The previous context is restored in finally, even when the start throws.
        SynchronizationContext.SetSynchronizationContext(null);
        try { StartCapture(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    private void StartCapture()
    {
        var device = _devices.Open(Kind, DeviceId);
        var name = AudioDevices.NameOf(device);
        // Declared outside the try so the catch can dispose a recorder that was built but failed
        // to start.
        WasapiRecorder? recorder = null;
        try
        {
            var builder = new WasapiRecorderBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithPollingSync()
                .WithBufferLength(BufferMilliseconds)
                .WithMmcssThreadPriority("Audio");
            if (Kind == CaptureKind.Output) builder = builder.WithLoopbackCapture();
            recorder = builder.Build();
            var format = recorder.WaveFormat;
            var converter = new FrameConverter(format);

            // The recorder is captured so OnData can drop callbacks from a recorder that has since
            // been replaced.
            var owner = recorder;
            recorder.DataAvailable += (buffer, _, _, qpc) => OnData(owner, buffer, qpc);
            recorder.RecordingStopped += OnStopped;
            recorder.StartRecording();

            // The fields are set only after StartRecording succeeds, so a failed start changes
            // none of them.
            _device = device;
            _activeId = device.ID;
            _capture = recorder;
            _converter = converter;
            _blockAlign = format.BlockAlign;
            _deviceRate = format.SampleRate;
            _consumerErrorReported = false;
            DeviceName = name;
            DeviceChannels = format.Channels;
            // Neither helper throws: a failure gives null and the capture goes on without it.
            _keeper = Kind == CaptureKind.Output ? StartKeeper(device, format) : null;
            _volume = Kind == CaptureKind.Output ? StartCompensation(device) : null;
            Log.Info($"Захват запущен ({KindTitle}): {DeviceName}, {format}.");
        }
        catch (Exception error)
        {
            recorder?.Dispose();
            device.Dispose();
            // The device is disposed here because it never reached _device, and Describe turns the
            // error into a readable message.
            throw new AudioDeviceException(Describe(error, name), error);
        }
    }

    private void StopCapture()
    {
        // Held frames go out first, while _activeId and the consumers are still set.
        ReleaseHeld();
        var capture = _capture;
        var keeper = _keeper;
        var device = _device;
        // Volume compensation is disposed synchronously; the keeper, recorder and device are
        // disposed later on a pool thread.
        DisposeQuietly(_volume);
        _capture = null;
        _keeper = null;
        _device = null;
        _converter = null;
        _volume = null;
        _activeId = null;
        // The fields are cleared even when nothing was running.
        if (capture is null) return;
        try { capture.StopRecording(); }
        catch (Exception error) { Log.Warn($"Захват остановлен с ошибкой ({KindTitle}): {error.Message}"); }
        Log.Info($"Захват остановлен ({KindTitle}): {DeviceName}.");
        // Освобождение ждёт остановки потока записи: отправитель снят, новый кадр не придёт.
        _ = Task.Run(() =>
        {
            DisposeQuietly(keeper);
            DisposeQuietly(capture);
            DisposeQuietly(device);
        });
    }

    /// <summary>
    /// The arrival time is taken before the lock, so waiting for the lock does not shift it.
    /// </summary>
    private void OnData(WasapiRecorder capture, ReadOnlySpan<byte> buffer, long qpc)
    {
        if (buffer.IsEmpty) return;
        var arrival = AudioClock.Now;
        lock (_lock)
        {
            // Ignores packets from a stale recorder or that arrive after a stop.
            if (!ReferenceEquals(capture, _capture) || _converter is null) return;
            // The frame count is bytes divided by block align, so 3840 bytes at a block align of 8
            // gives 480 frames.
            var timestamp = TrackTime(qpc, buffer.Length / _blockAlign, arrival);
            var frames = _converter.Convert(buffer);
            // The timeline has already advanced even when conversion yields nothing.
            if (frames.IsEmpty) return;
            _volume?.Apply(frames);
            Emit(frames, timestamp);
        }
    }

    private void Emit(ReadOnlySpan<float> frames, long timestamp)
    {
        // Frames go straight out unless the canceller holds them; holding may in turn release
        // earlier chunks, which are then delivered in order.
        if (_canceller is null || !_canceller.HoldFrames(_activeId, frames, timestamp))
        {
            Deliver(frames, timestamp);
            return;
        }
        var released = _canceller.TryRelease(_activeId);
        if (released is not null) DeliverHeld(released);
    }

    private void EmitSilence(long frames, long timestamp)
    {
        if (_canceller is null || !_canceller.HoldSilence(_activeId, frames, timestamp)) DeliverSilence(frames, timestamp);
    }

    /// <summary>При остановке захвата отдать удержанное получателям, а без получателей — сбросить.</summary>
    private void ReleaseHeld()
    {
        // Without a canceller or held data there is nothing to do.
        if (_canceller is null || !_canceller.IsHolding) return;
        if (_consumers.Length == 0)
        {
            // Получателей нет — удержанное отдавать некому.
            _canceller.Discard();
            return;
        }
        DeliverHeld(_canceller.Flush(_activeId));
    }

    private void DeliverHeld(List<SampleChunk> chunks)
    {
        foreach (var chunk in chunks)
        {
            // A chunk without data stands for silence.
            if (chunk.Data is { } data) Deliver(data.AsSpan(0, chunk.Count), chunk.Timestamp);
            else DeliverSilence(chunk.Count / 2, chunk.Timestamp);
        }
    }

    private long TrackTime(long qpc, int frames, long arrival)
    {
        // Packet length in ticks: 480 frames at 48000 Hz gives 480 × 10,000,000 / 48000 = 100,000
        // ticks, which is 10 ms.
        var duration = frames * TimeSpan.TicksPerSecond / _deviceRate;
        // Uses the device QPC when it is positive; otherwise it continues the timeline, or for the
        // first packet it back-dates arrival by the duration, as if the packet had just ended.
        var timestamp = qpc > 0 ? qpc : _hasTimeline ? _nextQpc : arrival - duration;
        // The first packet after a reset never produces silence.
        if (_hasTimeline) FillGap(timestamp, arrival);
        _nextQpc = timestamp + duration;
        _lastArrival = arrival;
        _hasTimeline = true;
        return timestamp;
    }

    private void FillGap(long timestamp, long arrival)
    {
        // A gap under 3 ms is ignored, and so is an overlap, where the gap is negative.
        var gap = timestamp - _nextQpc;
        if (gap < GapThresholdTicks) return;
        var elapsed = arrival - _lastArrival + ArrivalSlackTicks;
        // The hole is limited by the arrival interval plus 250 ms slack and by 300 seconds; a 50
        // ms gap with 10 ms between arrivals gives min(50, 260), so 50 ms of frames.
        var missing = Math.Min(AudioClock.ToFrames(Math.Min(gap, elapsed)), MaxGapSeconds * AudioFormat.SampleRate);
        if (missing <= 0) return;
        FilledGapFrames += missing;
        // Only gaps of at least one second are logged.
        if (missing >= AudioFormat.SampleRate) Log.Info($"Провал захвата {missing * 1000 / AudioFormat.SampleRate} мс заполнен тишиной ({KindTitle}).");
        // The silence is stamped at the start of the hole.
        EmitSilence(missing, _nextQpc);
    }

    private void Deliver(ReadOnlySpan<float> frames, long timestamp)
    {
        foreach (var consumer in _consumers)
        {
            // Exceptions are caught so that one failing consumer neither blocks the others nor
            // escapes into the recorder callback.
            try { consumer.OnFrames(frames, timestamp); }
            catch (Exception error) { ReportConsumerError(error); }
        }
    }

    private void DeliverSilence(long frames, long timestamp)
    {
        foreach (var consumer in _consumers)
        {
            try { consumer.OnSilence(frames, timestamp); }
            catch (Exception error) { ReportConsumerError(error); }
        }
    }

    private void ReportConsumerError(Exception error)
    {
        // Only the first consumer error since the last start is logged.
        if (_consumerErrorReported) return;
        _consumerErrorReported = true;
        Log.Error("Получатель кадров завершился с ошибкой.", error);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            // StopCapture clears _capture before StopRecording, so only an unexpected stop of the
            // current recorder gets past this check.
            if (!ReferenceEquals(sender, _capture)) return;
            Log.Error($"Захват прервался ({KindTitle}): {DeviceName}.", e.Exception);
            StopCapture();
            // A restart is scheduled only while someone still listens.
            if (_consumers.Length > 0) ScheduleRestart();
        }
    }

    private void ScheduleRestart()
    {
        // The delay grows with the attempt number: the 3rd attempt waits 900 ms.
        _restartAttempt++;
        _restartPending = true;
        // Возрастающая задержка с потолком в три секунды.
        _ = Task.Delay(Math.Min(3000, RestartStepMs * _restartAttempt)).ContinueWith(_ => Restart());
    }

    private void Restart()
    {
        lock (_lock)
        {
            _restartPending = false;
            // Nothing to do if capture is already running again or nobody listens.
            if (_capture is not null || _consumers.Length == 0)
            {
                _restartAttempt = 0;
                return;
            }
            try
            {
                Start();
                _restartAttempt = 0;
            }
            catch (Exception error)
            {
                Log.Warn($"Перезапуск захвата, попытка {_restartAttempt}: {error.Message}");
                if (_restartAttempt < MaxRestartAttempts) ScheduleRestart();
                else
                {
                    _restartAttempt = 0;
                    // After the last attempt the source stays stopped; a later Subscribe tries
                    // Start again.
                    NotifyFailure(error.Message);
                }
            }
        }
    }

    private void NotifyFailure(string message)
    {
        foreach (var consumer in _consumers)
        {
            try { consumer.OnSourceFailed(message); }
            catch (Exception error) { ReportConsumerError(error); }
        }
    }

    /// <summary>
    /// Поток тишины на устройство воспроизведения: loopback-захват подаёт пакеты
    /// только при воспроизведении, а свой тихий поток держит его активным.
    /// </summary>
    private static WasapiPlayer? StartKeeper(MMDevice device, WaveFormat format)
    {
        // A failure is only logged; capture continues and gaps are restored from packet times.
        WasapiPlayer? keeper = null;
        try
        {
            keeper = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode().WithLatency(BufferMilliseconds).Build();
            keeper.Init(new SilenceProvider(format));
            keeper.Play();
            return keeper;
        }
        catch (Exception error)
        {
            keeper?.Dispose();
            Log.Warn($"Поток тишины не запущен, паузы будут восстановлены по времени пакетов: {error.Message}");
            return null;
        }
    }

    /// <summary>
    /// Компенсация громкости устройства воспроизведения для loopback-захвата;
    /// создаётся, только если она действует.
    /// </summary>
    private static VolumeCompensation? StartCompensation(MMDevice device)
    {
        try
        {
            var compensation = new VolumeCompensation(device);
            // Compensation that does not act is disposed and dropped.
            if (!compensation.IsActive)
            {
                compensation.Dispose();
                return null;
            }
            Log.Info($"Громкость устройства программная, запись идёт без её учёта: {compensation.Description}.");
            return compensation;
        }
        catch (Exception error)
        {
            Log.Warn($"Громкость устройства недоступна, запись зависит от неё: {error.Message}");
            return null;
        }
    }

    private string Describe(Exception error, string deviceName)
    {
        // A message from an AudioDeviceException is passed through unchanged.
        if (error is AudioDeviceException) return error.Message;
        // Other errors are mapped by HResult; for an input device, access denied points to the
        // microphone privacy setting.
        return error.HResult switch
        {
            DeviceInUse => $"Устройство «{deviceName}» занято другой программой.",
            DeviceInvalidated => $"Устройство «{deviceName}» отключено.",
            ServiceNotRunning => "Служба Windows Audio не запущена.",
            AccessDenied when Kind == CaptureKind.Input => MicrophoneDenied,
            AccessDenied => $"Нет доступа к устройству «{deviceName}».",
            _ => $"Не удалось начать захват с «{deviceName}»: {error.Message}",
        };
    }

    private static void DisposeQuietly(IDisposable? item)
    {
        // Errors are logged instead of thrown, so the rest of the cleanup still runs.
        try { item?.Dispose(); }
        catch (Exception error) { Log.Warn($"Ошибка при освобождении устройства: {error.Message}"); }
    }
}

/// <summary>Источники захвата по устройствам: каждое устройство запускается одно.</summary>
public sealed class CaptureSources
{
    private readonly AudioDevices _devices;
    private readonly CueRegistry _cues;
    private readonly object _lock = new();
    private readonly Dictionary<string, CaptureSource> _sources = [];

    public CaptureSources(AudioDevices devices, CueRegistry cues)
    {
        _devices = devices;
        _cues = cues;
        _devices.DefaultChanged += OnDefaultChanged;
    }

    public AudioDevices Devices => _devices;

    /// <summary>Смена устройства по умолчанию переключает захваты, которые шли по умолчанию.</summary>
    private void OnDefaultChanged(CaptureKind kind, string? deviceId)
    {
        CaptureSource[] affected;
        // The snapshot is taken under this lock and the sources are called outside it, so a
        // source's lock is never taken while this one is held.
        lock (_lock) affected = [.._sources.Values.Where(source => source.Kind == kind && source.DeviceId is null)];
        foreach (var source in affected) source.OnDefaultDeviceChanged(deviceId);
    }

    /// <summary>Для одного устройства один источник; за ним любое число точек записи и буферов.</summary>
    public CaptureSource Get(CaptureKind kind, string? deviceId)
    {
        // A null id gives an empty suffix, so the default output source is keyed "Output|".
        var key = $"{kind}|{deviceId}";
        lock (_lock)
        {
            // Sources are never removed; a stopped source is reused by the next Get.
            if (!_sources.TryGetValue(key, out var source))
            {
                source = new CaptureSource(_devices, _cues, kind, deviceId);
                _sources[key] = source;
            }
            return source;
        }
    }
}
