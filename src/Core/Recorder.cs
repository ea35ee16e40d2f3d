/*
 * Turns hotkeys and commands into recordings as a state machine on the dispatcher thread, moving
 * Idle, Starting, Recording and back to Idle. Toggle either calls StartAsync or routes to Stop.
 * StartAsync plays the start cue, builds a RecordingSession from a settings snapshot unless a stop
 * arrived meanwhile, then arms the hold-key and length-limit timers. Stop sets up StopAsync at
 * most once per session through _stopping; StopAsync waits for the session's files, raises Saved
 * or Failed and always returns to Idle. SaveBufferAsync writes the replay buffer's last seconds on
 * a pool thread, and the shutdown methods abort transcoding once their timeout passes.
 */
using System.Windows.Threading;
using PerfectAudioshots.Audio;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Settings;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Core;

/// <summary>
/// Превращает горячие клавиши, пункты меню и команды в записи: запуск с сигналом, остановка
/// по нажатию, отпусканию клавиши, ограничению длины или сбою, сохранение буфера последних секунд.
/// Вызывается из потока диспетчера, и все события приходят в нём же.
/// </summary>
public sealed class Recorder
{
    /// <summary>Как часто проверяется удерживаемая клавиша.</summary>
    private const int HoldPollMs = 30;
    /// <summary>Старший бит GetAsyncKeyState: клавиша сейчас нажата.</summary>
    private const int KeyDown = 0x8000;
    /// <summary>Сколько ещё ждать после прерывания перекодирования при выходе.</summary>
    private static readonly TimeSpan _abortWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Read afresh at each start, save and cue, so changed settings apply to the next action
    /// without rebuilding the Recorder.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Also used by SaveBufferAsync, because TakePrefix matches the buffer's source by reference.
    /// </summary>
    private readonly Func<CaptureKind, string?, IAudioSource> _source;
    private readonly ReplayBuffer _replay;
    private readonly SoundCues _cues;
    private readonly Dispatcher _dispatcher;
    private readonly ITranscoder _transcoder = new FileTranscoder();
    private readonly DispatcherTimer _holdTimer;
    private readonly DispatcherTimer _limitTimer;

    /// <summary>
    /// Only meaningful while _holdTimer runs.
    /// </summary>
    private int _holdKey;
    /// <summary>Остановка, запрошенная до начала записи: запись тогда не начинается.</summary>
    private StopReason? _cancel;
    /// <summary>
    /// A non-null value means the stop is already under way, so a second Stop (key release plus the
    /// limit, say) does nothing; it is reset when a new session starts.
    /// </summary>
    private Task? _stopping;

    public Recorder(Func<AppSettings> settings, Func<CaptureKind, string?, IAudioSource> source,
        ReplayBuffer replay, SoundCues cues, Dispatcher dispatcher)
    {
        _settings = settings;
        _source = source;
        _replay = replay;
        _cues = cues;
        _dispatcher = dispatcher;
        _holdTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(HoldPollMs) };
        _holdTimer.Tick += (_, _) => CheckHoldKey();
        _limitTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
        // Stopped inside its own tick, so the limit fires once.
        _limitTimer.Tick += (_, _) =>
        {
            _limitTimer.Stop();
            Stop(StopReason.Limit);
        };
    }

    public RecorderState State { get; private set; }

    public RecordingMode Mode { get; private set; }

    /// <summary>Идущая запись; null, пока запись не началась и после её завершения.</summary>
    public RecordingSession? Session { get; private set; }

    public event Action? StateChanged;

    public event Action<RecordingResult, StopReason>? Saved;

    public event Action<RecordingResult>? BufferSaved;

    public event Action<string>? Failed;

    /// <summary>
    /// Без записи начинает её, иначе останавливает. holdKey — виртуальная клавиша режима
    /// удержания: запись идёт, пока она нажата.
    /// </summary>
    public void Toggle(RecordingMode mode, int? holdKey = null)
    {
        // A toggle during Starting also lands in Stop, which then only cancels the start.
        if (State == RecorderState.Idle)
            _ = StartAsync(mode, holdKey);
        else
            Stop(StopReason.User);
    }

    /// <summary>Останавливает запись; до её начала — отменяет запуск, и ничего не сохраняется.</summary>
    public void Stop(StopReason reason)
    {
        // No session exists yet, so the reason is stored for StartAsync to see after the cue; ??=
        // keeps the first one.
        if (State == RecorderState.Starting)
            _cancel ??= reason;
        else if (Session is { } session && _stopping is null)
            _stopping = StopAsync(session, reason);
    }

    /// <summary>Сохраняет последние секунды буфера отдельной записью.</summary>
    public async Task SaveBufferAsync()
    {
        var settings = _settings();
        // The setting alone is not enough: the buffer must actually be subscribed.
        if (!settings.Buffer.Enabled || !_replay.IsEnabled)
        {
            Failed?.Invoke("Буфер последних секунд выключен.");
            return;
        }
        var output = _source(CaptureKind.Output, settings.Devices.Output);
        // Null when output is not the buffer's own source or no audio is arriving.
        if (_replay.TakePrefix(output, settings.Buffer.Seconds) is not { } prefix)
        {
            Failed?.Invoke("В буфере последних секунд нет звука.");
            return;
        }
        RecordingResult result;
        try
        {
            // Writing and transcoding block, so they run on the pool; the await resumes here, so
            // the events below are raised on the dispatcher thread.
            result = await Task.Run(() => WriteBuffer(prefix.Frames, settings.Saving));
        }
        catch (Exception exception)
        {
            Log.Error("Последние секунды не сохранены.", exception);
            Failed?.Invoke($"Не удалось сохранить последние секунды: {exception.Message}");
            return;
        }
        // Not awaited: the sound plays while the event is handled.
        _ = Cue(SoundCue.Saved, settings);
        BufferSaved?.Invoke(result);
    }

    /// <summary>
    /// Останавливает запись при выходе и ждёт её файлы до timeout; дольше — перекодирование
    /// прерывается, и запись остаётся в WAV.
    /// </summary>
    public async Task ShutdownAsync(TimeSpan timeout)
    {
        Stop(StopReason.Exit);
        // Nothing to wait for during Starting, where Stop only records the cancel.
        if (Session is not { } session || _stopping is not { } stopping)
            return;
        // With a 5 s timeout, a stop ending after 3 s returns here; otherwise Abort is called and
        // up to 2 s more are waited.
        if (await Task.WhenAny(stopping, Task.Delay(timeout)) == stopping)
            return;
        Log.Warn("Запись не завершилась к выходу, перекодирование прервано.");
        session.Abort();
        await Task.WhenAny(stopping, Task.Delay(_abortWait));
    }

    /// <summary>То же при завершении сеанса Windows, когда ждать можно только блокируясь.</summary>
    public void ShutdownBlocking(TimeSpan timeout)
    {
        Stop(StopReason.Exit);
        // Completion is settled by the session's own threads, so waiting here on the dispatcher
        // thread cannot block it.
        if (Session is not { } session || session.Completion.Wait(timeout))
            return;
        Log.Warn("Запись не завершилась к концу сеанса, перекодирование прервано.");
        session.Abort();
        session.Completion.Wait(_abortWait);
    }

    private async Task StartAsync(RecordingMode mode, int? holdKey)
    {
        // One snapshot, so the cue, the options and the limit agree for this start.
        var settings = _settings();
        Mode = mode;
        _cancel = null;
        // Set before the cue is awaited, so Stop calls during the cue see Starting and only record
        // a cancel.
        SetState(RecorderState.Starting);
        if (holdKey is { } key)
        {
            _holdKey = key;
            // Armed before the cue, so releasing the key during the cue cancels the start.
            _holdTimer.Start();
        }
        RecordingSession? session = null;
        try
        {
            // The recording begins where the cue ends, so the cue stays out of the file.
            var startAt = await Cue(SoundCue.Start, settings);
            // _cancel may have been set by Stop while the cue played.
            if (_cancel is null)
            {
                var started = new RecordingSession(Options(settings, mode, startAt));
                // The handler goes through BeginInvoke to reach the dispatcher thread, and the
                // Session check drops failures from a session that is no longer current.
                started.Failed += _ => _dispatcher.BeginInvoke(() =>
                {
                    if (Session == started)
                        Stop(StopReason.Failure);
                });
                started.Start();
                session = started;
            }
        }
        catch (Exception exception)
        {
            // The state goes back to Idle before the error cue; an AudioDeviceException's message
            // is shown unchanged, others get a prefix.
            Log.Error("Запись не началась.", exception);
            ToIdle();
            _ = Cue(SoundCue.Error, _settings());
            Failed?.Invoke(exception is AudioDeviceException
                ? exception.Message
                : $"Не удалось начать запись: {exception.Message}");
            return;
        }
        // Null only when a stop arrived during the cue.
        if (session is null)
        {
            Log.Info("Запись отменена до начала.");
            ToIdle();
            return;
        }
        // No await lies between Start and this assignment, so no Stop can slip in between.
        Session = session;
        _stopping = null;
        // MaxMinutes of 0 means no limit.
        if (settings.Limits.MaxMinutes > 0)
        {
            _limitTimer.Interval = TimeSpan.FromMinutes(settings.Limits.MaxMinutes);
            _limitTimer.Start();
        }
        SetState(RecorderState.Recording);
    }

    private async Task StopAsync(RecordingSession session, StopReason reason)
    {
        Log.Info($"Остановка записи: {reason}.");
        try
        {
            // Ends capture; Completion then yields the result once the files are written.
            await session.StopAsync();
            var result = await session.Completion;
            _ = Cue(SoundCue.Stop, _settings());
            // With no files, the session's own warning is preferred over the generic message.
            if (result.Files.Count > 0)
                Saved?.Invoke(result, reason);
            else
                Failed?.Invoke(result.Warning ?? "Звук не поступал, запись не сохранена.");
        }
        catch (Exception exception)
        {
            Log.Error("Запись не завершена.", exception);
            Failed?.Invoke($"Не удалось завершить запись: {exception.Message}");
        }
        finally
        {
            // Runs on failure as well, so the recorder never stays in Recording.
            ToIdle();
        }
    }

    private SessionOptions Options(AppSettings settings, RecordingMode mode, long startAt)
    {
        var saving = settings.Saving;
        var devices = settings.Devices;
        // The prefix needs both switches; otherwise PrefixSeconds is 0 and no buffer is passed.
        var prepend = settings.Buffer.Enabled && settings.Buffer.Prepend;
        // A side the mode does not record gets a null source; InputGain turns decibels into
        // amplitude, 10^(dB/20), so -20 dB gives 0.1 and +6 dB about 2.
        return new SessionOptions
        {
            Mode = mode,
            Folder = saving.Folder,
            FallbackFolder = AppPaths.DefaultRecordsFolder,
            Prefix = saving.Prefix,
            StartTime = DateTime.Now,
            StartAt = startAt,
            SeparateTracks = devices.SeparateTracks,
            Format = saving.Format,
            Bitrate = Bitrate(saving),
            OutputSource = mode == RecordingMode.Input ? null : _source(CaptureKind.Output, devices.Output),
            InputSource = mode == RecordingMode.Output ? null : _source(CaptureKind.Input, devices.Input),
            Replay = prepend ? _replay : null,
            PrefixSeconds = prepend ? settings.Buffer.Seconds : 0,
            InputGain = MathF.Pow(10f, (float)devices.InputGainDb / 20f),
            CreateSink = path => new WavSink(path),
            Transcoder = _transcoder,
            LimitMinutes = settings.Limits.MaxMinutes,
        };
    }

    /// <summary>Пишет кадры буфера в WAV, названный как запись, и перекодирует его в выбранный формат.</summary>
    private RecordingResult WriteBuffer(float[] frames, SaveSettings saving)
    {
        var format = saving.Format;
        // Both extensions are reserved together so the WAV spool and the target name are free as a
        // pair.
        string[] extensions = format == AudioFileFormat.Wav ? [".wav"] : [".wav", AudioSinks.Extension(format)];
        var reservation = FileNamer.Reserve(saving.Folder, AppPaths.DefaultRecordsFolder,
            FileNamer.Stem(saving.Prefix, DateTime.Now), [""], extensions);
        var wav = reservation.Paths[0];
        new WavSink(wav).Run(new PcmProvider(new ArrayFrameSource(frames)));
        var file = wav;
        string? warning = null;
        if (format != AudioFileFormat.Wav)
        {
            // The target goes next to the WAV, with the chosen format's extension.
            var target = FileNamer.ReserveSibling(wav, AudioSinks.Extension(format));
            try
            {
                // CancellationToken.None: a buffer save is never aborted, unlike a session's
                // transcoding.
                _transcoder.Transcode(wav, target, format, Bitrate(saving), CancellationToken.None);
                file = target;
            }
            catch (Exception exception)
            {
                Log.Error($"Кодировщик отказал: {wav}.", exception);
                warning = "Кодировщик Windows отказал, запись сохранена в WAV.";
            }
            // The WAV goes once the target is written; on failure the partial target goes instead.
            TryDelete(file == target ? wav : target);
        }
        Log.Info($"Последние секунды сохранены: {file}.");
        // 480 000 interleaved floats / 2 channels / 48 000 Hz = 5 seconds.
        var duration = TimeSpan.FromSeconds(frames.Length / AudioFormat.Channels / (double)AudioFormat.SampleRate);
        // The naming and encoder warnings are joined by a space; null when there are none.
        string[] warnings = [.. new[] { reservation.Warning, warning }.OfType<string>()];
        return new RecordingResult([file], duration, warnings.Length == 0 ? null : string.Join(" ", warnings));
    }

    private void CheckHoldKey()
    {
        // Key still held: the recording goes on.
        if ((NativeMethods.GetAsyncKeyState(_holdKey) & KeyDown) != 0)
            return;
        _holdTimer.Stop();
        // Let go before the recording started, the start is cancelled and nothing is kept.
        Stop(State == RecorderState.Starting ? StopReason.Cancel : StopReason.User);
    }

    /// <summary>
    /// PlayAsync yields the clock position where the cue ends; with sound off, the current clock is
    /// used, so the recording starts at once.
    /// </summary>
    private Task<long> Cue(SoundCue cue, AppSettings settings) => settings.Feedback.Sound
        ? _cues.PlayAsync(cue, settings.Feedback.SoundVolume)
        : Task.FromResult(AudioClock.Now);

    /// <summary>
    /// Only MP3 and M4A take a bitrate; every other format gets 0.
    /// </summary>
    private static int Bitrate(SaveSettings saving) => saving.Format switch
    {
        AudioFileFormat.Mp3 => saving.Mp3Bitrate,
        AudioFileFormat.M4a => saving.AacBitrate,
        _ => 0
    };

    /// <summary>
    /// Both timers are stopped so a stray tick cannot stop a later recording.
    /// </summary>
    private void ToIdle()
    {
        _holdTimer.Stop();
        _limitTimer.Stop();
        Session = null;
        SetState(RecorderState.Idle);
    }

    private void SetState(RecorderState state)
    {
        State = state;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// A failed delete is only logged, so the saved file is still reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception)
        {
            Log.Warn($"Не удалось удалить файл {path}: {exception.Message}");
        }
    }
}
