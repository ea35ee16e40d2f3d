/*
 * Runs one recording from setup to finished files. Start reserves file names, builds frame queues,
 * subscribes a QueueConsumer per side to the supplied audio sources, wraps the queues in frame
 * sources and starts one background thread per track that runs a sink over its PcmProvider.
 * StopAsync fixes a stop timestamp, waits up to a second for consumers to reach it, then
 * unsubscribes, closes consumers and completes queues. When the last track thread finishes,
 * Complete drops empty tracks, transcodes the rest if needed and resolves Completion with files,
 * duration and warnings.
 */
using PerfectAudioshots.Audio;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Core;

/// <summary>
/// Одна запись, от запуска до готовых файлов. Устройства здесь не открываются: сессия
/// подписывается на готовые источники звука, складывает кадры в очереди и пишет каждую
/// дорожку своим потоком. Окончание записи отписывается от источников и закрывает очереди,
/// после чего дорожки дописываются и при необходимости перекодируются.
/// </summary>
public sealed class RecordingSession
{
    private const string OutputSuffix = "_sys";
    private const string InputSuffix = "_mic";
    private const string SpoolExtension = ".wav";
    /// <summary>Сколько ждать дочитывания источников после остановки.</summary>
    private const int DrainLimitMs = 1000;
    /// <summary>Ёмкость очереди, секунд.</summary>
    private const int QueueSeconds = 120;
    /// <summary>Запись не закончена, к ней считается разница с текущим временем.</summary>
    private const long NotStopped = long.MaxValue;

    /// <summary>
    /// Guards the lists below plus _started, _stopTask, _failure and writes of _stopAt, which
    /// Start, stop calls, consumer failure callbacks and track threads reach from different
    /// threads.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<IDisposable> _subscriptions = [];
    private readonly List<QueueConsumer> _consumers = [];
    private readonly List<FrameQueue> _queues = [];
    private readonly List<SessionTrack> _tracks = [];
    private readonly List<string> _warnings = [];
    private readonly List<string> _reserved = [];
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Completion do not execute on the track
    /// thread that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<RecordingResult> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _abort = new();
    private readonly SessionOptions _options;

    private FrameQueue? _outputQueue;
    private FrameQueue? _inputQueue;
    private PrefixSnapshot? _prefix;
    private Task? _stopTask;
    /// <summary>
    /// Timestamp the timer counts from: options.StartAt, moved earlier by TakePrefix when a
    /// replayed prefix is taken, hence the volatile reads and writes.
    /// </summary>
    private long _origin;
    private long _stopAt = NotStopped;
    /// <summary>
    /// Number of track threads still running; the thread whose decrement reaches zero runs
    /// Complete.
    /// </summary>
    private int _pendingTracks;
    private bool _started;
    private string? _failure;

    public RecordingSession(SessionOptions options)
    {
        _options = options;
        _origin = options.StartAt;
        Folder = options.Folder;
    }

    public RecordingMode Mode => _options.Mode;

    /// <summary>Фактическая папка: запасная, если основную не удалось создать.</summary>
    public string Folder { get; private set; }

    public string DeviceTitle { get; private set; } = "";

    /// <summary>Время записи для таймера. Пока запись идёт, это разница с текущим временем,
    /// после остановки — с моментом остановки.</summary>
    public TimeSpan Elapsed => TimeSpan.FromTicks(Math.Max(0,
        Math.Min(AudioClock.Now, Volatile.Read(ref _stopAt)) - Volatile.Read(ref _origin)));

    /// <summary>Наибольший пик среди пишущихся дорожек.</summary>
    public float Level
    {
        get
        {
            // Returns 0 before CreateTracks has added any track; the lock matches AddTrack, which
            // fills the list during Start.
            lock (_lock)
                return _tracks.Count == 0 ? 0f : _tracks.Max(track => track.Provider.Peak);
        }
    }

    public string? Failure
    {
        get
        {
            lock (_lock)
                return _failure;
        }
    }

    public Task<RecordingResult> Completion => _completion.Task;

    /// <summary>Запись прервана ошибкой, сообщение передаётся подписчику в фоновой задаче.</summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Резервирует файлы, заводит очереди, подписывается на источники и запускает по потоку
    /// на дорожку. При сбое подготовки всё созданное отпускается, а зарезервированные файлы удаляются.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            // Checked and set under the lock so a second or concurrent Start throws; the flag
            // stays set even when setup fails, so a session is never restarted.
            if (_started)
                throw new InvalidOperationException("Запись уже начата.");
            _started = true;
        }
        var separate = Mode == RecordingMode.Both && _options.SeparateTracks;
        FileReservation reservation;
        try
        {
            // Order matters: queues must exist before Subscribe wraps them in consumers, and
            // CreateTracks reads _prefix, which TakePrefix sets from the callback handed to the
            // output source in Subscribe.
            reservation = ReserveFiles(separate);
            Folder = reservation.Folder;
            CreateQueues(separate);
            Subscribe();
            CreateTracks(separate, reservation.Paths);
        }
        catch
        {
            // Undoes partial setup: detaches any sources, completes queues, deletes reserved files
            // and settles Completion with an empty result so awaiters are released, then rethrows.
            ReleaseSubscriptions();
            CompleteQueues();
            DeleteReserved();
            _completion.TrySetResult(new RecordingResult([], TimeSpan.Zero, null));
            throw;
        }
        if (reservation.Warning is not null)
            AddWarning(reservation.Warning);
        // Set before any thread starts, so a track that ends at once cannot drive the count to
        // zero while others are still being launched.
        _pendingTracks = _tracks.Count;
        foreach (var track in _tracks)
            new Thread(() => RunTrack(track))
            {
                IsBackground = true,
                Name = $"Запись {Path.GetFileName(track.Path)}"
            }.Start();
        Log.Info($"Запись начата: {Mode}, {DeviceTitle}, файлов: {_tracks.Count}.");
    }

    /// <summary>Запись закончится на таймштампе, позже звук не принимается.</summary>
    public void StopAt(long timestamp)
    {
        QueueConsumer[] consumers;
        lock (_lock)
        {
            // Only the first stop time counts; later calls, including the one from StopCoreAsync
            // after an explicit StopAt, return here.
            if (_stopAt != NotStopped)
                return;
            Volatile.Write(ref _stopAt, timestamp);
            consumers = [.. _consumers];
        }
        // Вне блокировки, чтобы потребители не вызывались под ней.
        foreach (var consumer in consumers)
            consumer.StopAt(timestamp);
    }

    /// <summary>
    /// Останавливает запись из любого потока. Одна задача на сессию: повторный вызов
    /// возвращает уже идущую задачу.
    /// </summary>
    public Task StopAsync()
    {
        // The returned task ends when sources are detached and queues completed; finished files
        // arrive later through Completion.
        lock (_lock)
            return _stopTask ??= Task.Run(StopCoreAsync);
    }

    /// <summary>Прерывает перекодирование, запись остаётся в WAV.</summary>
    public void Abort()
    {
        _abort.Cancel();
    }

    private async Task StopCoreAsync()
    {
        StopAt(AudioClock.Now);
        QueueConsumer[] consumers;
        lock (_lock)
            consumers = [.. _consumers];
        // Дочитывание ограничено по времени: ждать источники вечно нельзя.
        await Task.WhenAny(Task.WhenAll(consumers.Select(consumer => consumer.Reached)),
            Task.Delay(DrainLimitMs)).ConfigureAwait(false);
        // Reached once every consumer reports reaching the stop time or after DrainLimitMs,
        // whichever comes first; the finally still closes consumers and completes queues if
        // detaching throws.
        try
        {
            ReleaseSubscriptions();
        }
        finally
        {
            foreach (var consumer in consumers)
                consumer.Close();
            CompleteQueues();
            Log.Info("Источники записи: " + string.Join("; ", consumers.Select(consumer => consumer.Summary)) + ".");
        }
    }

    private FileReservation ReserveFiles(bool separate)
    {
        // One suffix per side when separate, otherwise a single empty suffix; CreateTracks takes
        // paths[0] for the output side and paths[1] for the input side, following this order.
        var suffixes = separate ? new[] { OutputSuffix, InputSuffix } : [string.Empty];
        var intermediates = _options.Format == AudioFileFormat.Wav
            ? new[] { SpoolExtension }
            : [SpoolExtension, AudioSinks.Extension(_options.Format)];
        var reservation = FileNamer.Reserve(_options.Folder, _options.FallbackFolder,
            FileNamer.Stem(_options.Prefix, _options.StartTime), suffixes, intermediates);
        lock (_lock)
            _reserved.AddRange(reservation.Paths);
        return reservation;
    }

    private void CreateQueues(bool separate)
    {
        // A mixed recording puts one queue in both fields, so both consumers write into it and a
        // single MixFrameSource reads it.
        if (Mode == RecordingMode.Both && !separate)
        {
            _outputQueue = _inputQueue = new FrameQueue(QueueSeconds, 2);
            _queues.Add(_outputQueue);
            return;
        }
        if (Mode != RecordingMode.Input)
        {
            _outputQueue = new FrameQueue(QueueSeconds, 1);
            _queues.Add(_outputQueue);
        }
        if (Mode != RecordingMode.Output)
        {
            _inputQueue = new FrameQueue(QueueSeconds, 1);
            _queues.Add(_inputQueue);
        }
    }

    private void Subscribe()
    {
        var names = new List<string>();
        // A side is subscribed only when both its source and its queue exist; the output consumer
        // starts at options.StartAt and gets the prefix callback.
        if (_options.OutputSource is IAudioSource outputSource && _outputQueue is not null)
        {
            var consumer = new QueueConsumer(_outputQueue, CaptureKind.Output, _options.StartAt, Fail);
            AddConsumer(consumer);
            AddSubscription(outputSource.Subscribe(consumer, () => TakePrefix(outputSource, consumer)));
            names.Add(outputSource.DeviceName);
        }
        if (_options.InputSource is IAudioSource inputSource && _inputQueue is not null)
        {
            // _origin is read after the output subscription, so if TakePrefix has already moved it
            // earlier the microphone consumer starts from the same point as the replayed prefix.
            var consumer = new QueueConsumer(_inputQueue, CaptureKind.Input, Volatile.Read(ref _origin), Fail);
            AddConsumer(consumer);
            AddSubscription(inputSource.Subscribe(consumer, null));
            names.Add(inputSource.DeviceName);
        }
        DeviceTitle = string.Join(" + ", names);
    }

    /// <summary>
    /// Берёт начало записи из повторного буфера, если он задан и нужен. Начало записи
    /// сдвигается на длину взятого отрезка, и вывод принимает кадры без начальной обрезки.
    /// </summary>
    private void TakePrefix(IAudioSource output, QueueConsumer consumer)
    {
        var replay = _options.Replay;
        // No replay buffer, a non-positive PrefixSeconds or no available prefix leaves origin and
        // consumer unchanged.
        if (replay is null || _options.PrefixSeconds <= 0)
            return;
        var prefix = replay.TakePrefix(output, _options.PrefixSeconds);
        if (prefix is null)
            return;
        _prefix = prefix;
        // Frames is interleaved stereo, so length/2 is frames: 96000 floats are 48000 frames,
        // 10,000,000 ticks at 48 kHz, putting the origin one second before prefix.End.
        Volatile.Write(ref _origin, prefix.End - AudioClock.FromFrames(prefix.Frames.Length / 2));
        consumer.StartAt(QueueConsumer.FromFirstFrame);
    }

    private void CreateTracks(bool separate, IReadOnlyList<string> paths)
    {
        var inputGain = _options.InputGain;
        if (Mode == RecordingMode.Output)
        {
            if (_outputQueue is not null)
                AddTrack(paths[0], OutputSource(_outputQueue));
            return;
        }
        if (Mode == RecordingMode.Input)
        {
            if (_inputQueue is not null)
            {
                // 1 for a mono microphone, otherwise 2.
                var channels = _options.InputSource?.DeviceChannels == 1 ? 1 : 2;
                AddTrack(paths[0], new QueueFrameSource(_inputQueue, channels, inputGain));
            }
            return;
        }
        // Mixed recording: one file from the shared queue, with microphone gain and the prefix
        // passed to the mixer.
        if (!separate)
        {
            if (_outputQueue is not null)
                AddTrack(paths[0], new MixFrameSource(_outputQueue, inputGain, _prefix));
            return;
        }
        // Стороны пишутся в отдельные файлы, у каждой своя очередь.
        if (_outputQueue is not null && _inputQueue is not null)
        {
            // In separate mode the microphone file is always two-channel, unlike Input mode, which
            // keeps a mono device mono.
            AddTrack(paths[0], OutputSource(_outputQueue));
            AddTrack(paths[1], new QueueFrameSource(_inputQueue, 2, inputGain));
        }
    }

    private QueueFrameSource OutputSource(FrameQueue queue)
    {
        return new QueueFrameSource(queue, 2, 1f, _prefix?.Frames);
    }

    private void AddTrack(string path, IFrameSource source)
    {
        lock (_lock)
            _tracks.Add(new SessionTrack(path, new PcmProvider(source)));
    }

    private void AddConsumer(QueueConsumer consumer)
    {
        lock (_lock)
            _consumers.Add(consumer);
    }

    private void AddSubscription(IDisposable subscription)
    {
        lock (_lock)
            _subscriptions.Add(subscription);
    }

    private void RunTrack(SessionTrack track)
    {
        try
        {
            // Each track's sink runs on its own thread; a sink failure ends only this track.
            _options.CreateSink(track.Path).Run(track.Provider);
        }
        catch (Exception exception)
        {
            Log.Error($"Ошибка записи {track.Path}.", exception);
            // Records the first failure for Failed and the final warning; the finally still counts
            // this track down so Complete eventually runs.
            Fail("Не удалось записать файл: " + exception.Message);
        }
        finally
        {
            FinishTrack();
        }
    }

    private void FinishTrack()
    {
        // With two tracks the first finisher gets 1 and returns; the second gets 0 and completes
        // the session.
        if (Interlocked.Decrement(ref _pendingTracks) > 0)
            return;
        try
        {
            Complete();
        }
        catch (Exception exception)
        {
            Log.Error("Запись не завершена.", exception);
            // Completion is still settled, with no files and the exception message, so awaiters
            // are released.
            _completion.TrySetResult(new RecordingResult([], TimeSpan.Zero, exception.Message));
        }
    }

    private void Complete()
    {
        var files = new List<string>();
        // Runs on the last track thread after every sink has returned or thrown; _tracks no longer
        // changes, so no lock is taken.
        foreach (var track in _tracks)
        {
            if (track.Provider.FramesRead == 0)
                // Пустую дорожку кодировать нет смысла, в списке должны быть настоящие файлы.
                TryDelete(track.Path);
            else
                files.Add(Encode(track));
        }
        // Length of the longest track: 96000 frames at 48 kHz give 2 s; empty tracks count as 0.
        var duration = TimeSpan.FromSeconds(_tracks.Max(track => track.Provider.FramesRead) / (double)AudioFormat.SampleRate);
        // Must run before Warning() gathers the text, so the overflow message is included.
        ReportOverflow();
        var result = new RecordingResult(files, duration, Warning()) { LimitMinutes = _options.LimitMinutes };
        Log.Info($"Запись завершена: {duration}, файлов: {files.Count}.");
        _completion.TrySetResult(result);
    }

    private string Encode(SessionTrack track)
    {
        if (_options.Format == AudioFileFormat.Wav)
            return track.Path;
        string? target = null;
        try
        {
            // The spool WAV is deleted only after transcoding succeeds, so a failure leaves the
            // WAV in place and returns its path.
            target = FileNamer.ReserveSibling(track.Path, AudioSinks.Extension(_options.Format));
            _options.Transcoder.Transcode(track.Path, target, _options.Format, _options.Bitrate, _abort.Token);
            TryDelete(track.Path);
            return target;
        }
        catch (Exception exception)
        {
            // A half-written target is removed; cancellation from Abort and encoder errors get
            // different warnings.
            if (target is not null)
                TryDelete(target);
            if (exception is OperationCanceledException)
            {
                Log.Warn("Перекодирование прервано при выходе, запись осталась в WAV: " + track.Path + ".");
                AddWarning("Перекодирование прервано, запись сохранена в WAV.");
            }
            else
            {
                Log.Error("Кодировщик отказал: " + track.Path + ".", exception);
                AddWarning("Кодировщик Windows отказал, запись сохранена в WAV.");
            }
            return track.Path;
        }
    }

    private void ReportOverflow()
    {
        // Worst drop count across queues and both sides; DefaultIfEmpty yields 0 with no queues.
        // 72000 dropped frames are 1.5 s, reported as 2 s after Ceiling.
        var worst = _queues.Select(queue => Math.Max(queue.Dropped(CaptureKind.Output), queue.Dropped(CaptureKind.Input)))
            .DefaultIfEmpty().Max();
        if (worst > 0)
            AddWarning($"Диск не успевал за записью, {Math.Ceiling(worst / (double)AudioFormat.SampleRate)} с звука заменено тишиной.");
    }

    private string? Warning()
    {
        var parts = new List<string>();
        lock (_lock)
        {
            // The first failure comes before warnings, all joined by spaces; null when there is
            // nothing to report.
            if (_failure is not null)
                parts.Add(_failure);
            parts.AddRange(_warnings);
        }
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    private void AddWarning(string message)
    {
        lock (_lock)
            _warnings.Add(message);
    }

    /// <summary>Сообщается только первая ошибка.</summary>
    private void Fail(string message)
    {
        lock (_lock)
        {
            if (_failure is not null)
                return;
            _failure = message;
        }
        Log.Warn("Запись прервана: " + message);
        // The handler is captured in a local and invoked on the thread pool outside the lock, so a
        // slow subscriber cannot hold up the reporting thread.
        if (Failed is { } handler)
            _ = Task.Run(() => handler(message));
    }

    /// <summary>Отписывается от всех источников, ошибки отписки только пишутся в журнал.</summary>
    private void ReleaseSubscriptions()
    {
        IDisposable[] subscriptions;
        lock (_lock)
        {
            // Snapshot and clear under the lock, then dispose outside it; each subscription is
            // disposed at most once even if release runs twice.
            subscriptions = [.. _subscriptions];
            _subscriptions.Clear();
        }
        foreach (var subscription in subscriptions)
        {
            try
            {
                subscription.Dispose();
            }
            catch (Exception exception)
            {
                Log.Error("Не удалось отключиться от источника.", exception);
            }
        }
    }

    private void CompleteQueues()
    {
        foreach (var queue in _queues)
            queue.Complete();
    }

    private void DeleteReserved()
    {
        string[] paths;
        lock (_lock)
            paths = [.. _reserved];
        foreach (var path in paths)
            TryDelete(path);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Missing files are skipped and delete errors are only logged, so cleanup and encoding
            // continue.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception exception)
        {
            Log.Warn($"Не удалось удалить файл {path}: {exception.Message}");
        }
    }
}

/// <summary>Одна пишущаяся дорожка: файл и поставщик его кадров.</summary>
internal sealed class SessionTrack
{
    public SessionTrack(string path, PcmProvider provider)
    {
        Path = path;
        Provider = provider;
    }

    public string Path { get; }

    public PcmProvider Provider { get; }
}
