/*
 * Wires the whole tray application together and routes every user command to the recorder. The
 * constructor loads settings and builds the audio devices, capture sources, replay buffer, sound
 * cues and recorder, plus the hidden message window that the tray icon and hotkeys both attach to.
 * Commands from the command line, other instances, hotkeys and the tray menu all reach the
 * recorder through this class. Recorder events flow back into notifications, tray icon redraws and
 * a queue of naming prompts that are shown one at a time before each save is announced.
 * ApplySettings validates before it touches hotkeys and persists before it swaps _settings, and
 * ExitAsync or ShutdownForSession sets _exiting before Dispose releases the native resources.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using PerfectAudioshots.Audio;
using PerfectAudioshots.Feedback;
using PerfectAudioshots.Hotkeys;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Settings;
using PerfectAudioshots.Types;
using PerfectAudioshots.UI;

namespace PerfectAudioshots.Core;

public sealed class AppController : IDisposable
{
    /// <summary>
    /// Ids passed to TrayMenu.Show and matched in RunMenuCommand; none is zero, and a returned
    /// value matching no id makes RunMenuCommand do nothing.
    /// </summary>
    const int MenuRecordOutput = 1;
    const int MenuRecordInput = 2;
    const int MenuRecordBoth = 3;
    const int MenuStop = 4;
    const int MenuSaveBuffer = 5;
    const int MenuOpenFolder = 6;
    const int MenuSettings = 7;
    const int MenuExit = 8;

    /// <summary>
    /// Upper bound ExitAsync gives the recorder to finish before the WPF application is shut down.
    /// </summary>
    static readonly TimeSpan _exitTimeout = TimeSpan.FromSeconds(10);

    readonly InstanceGuard _guard;
    readonly SettingsStore _store;
    readonly Dispatcher _dispatcher;
    readonly DispatcherTimer _tick;
    readonly AudioDevices _devices;
    readonly CaptureSources _sources;
    readonly ReplayBuffer _replay;
    readonly SoundCues _cues;
    readonly Recorder _recorder;
    readonly MessageWindow _window;
    readonly TrayIcon _tray;
    readonly HotkeyManager _hotkeys;
    readonly Notifier _notifier;
    readonly string? _loadWarning;
    /// <summary>
    /// The two registry subkey paths handed to AutostartRegistry: the Run key and its
    /// StartupApproved counterpart.
    /// </summary>
    readonly AutostartRegistry _autostart = new(
        "Software\\Microsoft\\Windows\\CurrentVersion\\Run",
        "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run");
    readonly CueRegistry _cueRegistry = new();
    /// <summary>
    /// Save results waiting for a naming prompt; only one NameWindow is open at a time, and the
    /// rest wait here in arrival order.
    /// </summary>
    readonly Queue<NameRequest> _names = [];

    AppSettings _settings;
    SettingsWindow? _settingsWindow;
    NameWindow? _nameWindow;
    /// <summary>
    /// Native icon handle currently shown in the tray; this class destroys it when it is replaced
    /// and in Dispose.
    /// </summary>
    nint _icon;
    /// <summary>
    /// Null until the first render, so the first UpdateTrayIcon call always renders an icon even
    /// without force.
    /// </summary>
    TrayIconKind? _iconKind;
    int _iconSize;
    /// <summary>
    /// Last seen taskbar theme, compared on each setting or display change to detect a theme
    /// switch.
    /// </summary>
    bool _lightTaskbar;
    /// <summary>
    /// Counts 200 ms ticks since recording began; every fifth tick (about once a second) refreshes
    /// the tooltip.
    /// </summary>
    int _tickCount;
    /// <summary>
    /// Set by ExitAsync and ShutdownForSession; blocks new settings and name windows and makes
    /// Deliver announce at once.
    /// </summary>
    bool _exiting;

    public AppController(InstanceGuard guard)
    {
        _guard = guard;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Settings are loaded first because the Recorder and Notifier created below read _settings
        // through lambdas, so they see any later replacement made by ApplySettings.
        _store = new SettingsStore(AppPaths.SettingsFile);
        var loaded = _store.Load();
        _settings = loaded.Settings;
        _loadWarning = loaded.Warning;
        IsFirstRun = loaded.IsFirstRun;

        // Blocks the constructor until device enumeration completes, so everything below gets a
        // ready device list.
        _devices = AudioDevices.CreateAsync().GetAwaiter().GetResult();
        _sources = new CaptureSources(_devices, _cueRegistry);
        _replay = new ReplayBuffer();
        _cues = new SoundCues(_devices, _cueRegistry);
        _recorder = new Recorder(() => _settings, (kind, device) => _sources.Get(kind, device), _replay, _cues, _dispatcher);

        // The message window must exist before the tray icon and hotkey manager, since both are
        // built on it.
        _window = new MessageWindow();
        _tray = new TrayIcon(_window);
        _hotkeys = new HotkeyManager(_window);
        _notifier = new Notifier(() => _settings.Feedback);

        // Drives OnTick; it is started only when a recording begins and stopped when the recorder
        // returns to Idle.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _lightTaskbar = TaskbarTheme.IsLight();

        _tick.Tick += (_, _) => OnTick();
        _hotkeys.Pressed += OnHotkey;
        _tray.Click += ShowSettings;
        _tray.MenuRequested += ShowMenu;
        _tray.Recreated += () => UpdateTrayIcon(force: true);
        _window.Message += OnWindowMessage;

        _recorder.StateChanged += OnRecorderStateChanged;
        _recorder.Saved += OnSaved;
        _recorder.BufferSaved += OnBufferSaved;
        _recorder.Failed += message => _notifier.Error(message);

        // Both handlers post through the dispatcher, so the tray update and DevicesChanged run on
        // the dispatcher thread whatever thread raised the event.
        _replay.StateChanged += () => _dispatcher.BeginInvoke(() => UpdateTrayIcon(force: false));
        _devices.ListChanged += () => _dispatcher.BeginInvoke(() => DevicesChanged?.Invoke());
    }

    public bool IsFirstRun { get; }
    public AppSettings Settings => _settings;
    public string SettingsPath => _store.FilePath;
    public event Action? DevicesChanged;
    public bool AutostartEnabled => _autostart.IsEnabled();
    public bool AutostartBlocked => _autostart.IsBlocked();

    /// <summary>
    /// Startup order: listen for other instances, draw the icon, register hotkeys, refresh
    /// autostart, log format availability in the background, show at most one startup message,
    /// configure the replay buffer, save defaults and open settings on first run, then run the
    /// command. The load warning outranks hotkey errors, which outrank the greeting, and the
    /// greeting appears only for a plain Run that is not the first run.
    /// </summary>
    public async Task StartAsync(AppCommand command)
    {
        Log.Info($"Запуск Perfect Audioshots {typeof(AppController).Assembly.GetName().Version}, данные: {AppPaths.DataFolder}.");
        // Arguments from another instance are parsed and executed on the dispatcher with
        // fromOtherInstance true, so a plain second launch opens the settings window.
        _guard.Listen(args => _dispatcher.BeginInvoke(() => Execute(CommandLine.Parse(args), fromOtherInstance: true)));
        UpdateTrayIcon(force: true);

        var errors = _hotkeys.Apply(Bindings(_settings));
        RefreshAutostart();
        _ = Task.Run(ProbeFormats);

        if (_loadWarning != null)
            _notifier.Error(_loadWarning);
        else if (errors.Count > 0)
            _notifier.Error(DescribeHotkeyErrors(errors));
        else if (!IsFirstRun && command.Kind == AppCommandKind.Run)
            _notifier.Info("Perfect Audioshots работает", StartupHint());

        await ConfigureReplayAsync();

        if (IsFirstRun)
        {
            SaveDefaults();
            ShowSettings();
        }

        Execute(command, fromOtherInstance: false);
    }

    /// <summary>
    /// Toggle and Start without a mode match no case and do nothing. Start acts only while Idle, so
    /// --start during a recording leaves it running, whereas Toggle would stop it.
    /// </summary>
    public void Execute(AppCommand command, bool fromOtherInstance)
    {
        switch (command.Kind)
        {
            case AppCommandKind.Run:
                if (fromOtherInstance)
                    ShowSettings();
                break;

            case AppCommandKind.ShowSettings:
                ShowSettings();
                break;

            case AppCommandKind.Toggle when command.Mode is { } mode:
                _recorder.Toggle(mode);
                break;

            case AppCommandKind.Start when command.Mode is { } mode && _recorder.State == RecorderState.Idle:
                _recorder.Toggle(mode);
                break;

            case AppCommandKind.Stop:
                _recorder.Stop(StopReason.User);
                break;

            case AppCommandKind.SaveBuffer:
                _ = _recorder.SaveBufferAsync();
                break;

            case AppCommandKind.Exit:
                _ = ExitAsync();
                break;

            case AppCommandKind.Invalid:
                _notifier.Error(
                    "Неизвестная команда. Команды: --toggle output|input|both, " +
                    "--start output|input|both, --stop, --save-buffer, --settings, --exit.");
                break;
        }
    }

    /// <summary>
    /// Keeps a single settings window: an open one is restored from minimized and activated instead
    /// of creating another.
    /// </summary>
    public void ShowSettings()
    {
        if (_exiting)
            return;

        if (_settingsWindow is { } window)
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }

        window = new SettingsWindow(this);
        // The handler captures this particular window, so OnSettingsClosed clears the field only
        // if it still refers to it.
        window.Closed += (_, _) => OnSettingsClosed(window);
        _settingsWindow = window;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Runs on the thread pool. The first row always has a null id for the system default, labelled
    /// with the current default device name when one is known, and the real devices follow.
    /// </summary>
    public async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(CaptureKind kind)
    {
        return await Task.Run<IReadOnlyList<DeviceInfo>>(() =>
        {
            var name = kind == CaptureKind.Output ? "Устройство вывода Windows" : "Микрофон Windows";
            var defaultName = _devices.DefaultName(kind);
            List<DeviceInfo> rows =
            [
                new DeviceInfo(null, defaultName == null ? $"{name} по умолчанию" : $"По умолчанию: {defaultName}")
            ];
            rows.AddRange(_devices.List(kind));
            return rows;
        });
    }

    public IReadOnlyList<AudioFileFormat> AvailableFormats() =>
        Enum.GetValues<AudioFileFormat>().Where(AudioSinks.IsAvailable).ToList();

    public void SuspendHotkeys() => _hotkeys.Suspend();

    public void ResumeHotkeys() => _hotkeys.Resume();

    /// <summary>
    /// A binding equal to any binding this app already has registered returns null without asking
    /// the hotkey manager, since those keys are held by this app.
    /// </summary>
    public string? ProbeHotkey(HotkeyBinding binding)
    {
        foreach (var (action, current) in Bindings(_settings))
            if (current.SameKeys(binding))
                return null;
        return _hotkeys.Probe(binding);
    }

    /// <summary>
    /// Returns an empty list on success, otherwise user-facing messages. Each failure before the
    /// save leaves _settings unchanged, and a failed hotkey registration or save re-registers the
    /// old bindings. For example, with the buffer enabled and Output and Buffer set to the same
    /// keys, the duplicate check returns one message naming both actions. An autostart failure is
    /// reported only after the new settings have already been committed.
    /// </summary>
    public IReadOnlyList<string> ApplySettings(AppSettings settings, bool autostart)
    {
        SettingsNormalizer.Normalize(settings);
        // Resumed first, so every return path, including early validation failures, leaves the
        // hotkeys active.
        _hotkeys.Resume();

        var bindings = Bindings(settings);
        var duplicates = HotkeyRules.FindDuplicates(bindings);
        if (duplicates.Count > 0)
            return [$"Одинаковые сочетания у действий: {string.Join(", ", duplicates.Select(ActionTitle))}."];

        try
        {
            FileNamer.EnsureWritable(settings.Saving.Folder);
        }
        catch (Exception e)
        {
            return [$"В папку записей нельзя записать файл: {e.Message}"];
        }

        // Opening in a program needs an existing executable; otherwise the settings are rejected
        // before anything is applied.
        if (settings.Saving.AfterRecord == AfterRecordAction.OpenInProgram &&
            !File.Exists(settings.Saving.Program))
        {
            return ["Не найдена программа для открытия записей."];
        }

        // Registration happens only after all cheap checks pass, so a rejected form never disturbs
        // the live hotkeys.
        var errors = _hotkeys.Apply(bindings);
        if (errors.Count > 0)
        {
            RestoreHotkeys();
            return errors.Select(e => $"{HotkeyNames.Format(e.Binding)}: {e.Message}.").ToList();
        }

        try
        {
            _store.Save(settings);
        }
        catch (Exception e)
        {
            RestoreHotkeys();
            return [$"Не удалось сохранить настройки: {e.Message}"];
        }

        _settings = settings;
        var autostartError = ApplyAutostart(autostart);
        _ = ConfigureReplayAsync();
        UpdateTrayIcon(force: true);
        Log.Info("Настройки сохранены.");

        return autostartError == null
            ? []
            : [$"Настройки сохранены, но автозагрузку изменить не удалось: {autostartError}"];
    }

    public void PreviewCue(int volume)
    {
        // Plays the start cue at the given volume without waiting for it to finish.
        _ = _cues.PlayAsync(SoundCue.Start, volume);
    }

    public Task<LevelMonitor?> StartLevelMonitorAsync(CaptureKind kind, string? deviceId)
    {
        // The source is resolved on the calling thread; only TryStart runs on the pool, and its
        // result may be null.
        var source = _sources.Get(kind, deviceId);
        return Task.Run(() => LevelMonitor.TryStart(source));
    }

    /// <summary>
    /// Repeated calls return immediately. Queued prompts are dropped, so they are never announced,
    /// and then the method waits up to _exitTimeout for the recorder before shutting down WPF.
    /// </summary>
    public async Task ExitAsync()
    {
        if (_exiting)
            return;
        _exiting = true;
        Log.Info("Выход из программы.");

        _settingsWindow?.CloseWithoutAsking();
        _names.Clear();
        _nameWindow?.Close();

        await _recorder.ShutdownAsync(_exitTimeout);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Blocking variant for the end of a Windows session, with a five-second limit; unlike
    /// ExitAsync it does not call Application.Shutdown.
    /// </summary>
    public void ShutdownForSession()
    {
        _exiting = true;
        Log.Info("Завершение сеанса Windows.");
        _recorder.ShutdownBlocking(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Stops the timer before the objects its handler uses are released, and destroys the last icon
    /// handle if one was created.
    /// </summary>
    public void Dispose()
    {
        _tick.Stop();
        _hotkeys.Dispose();
        _tray.Dispose();
        _replay.Dispose();
        _window.Dispose();
        _devices.Dispose();
        _guard.Dispose();
        if (_icon != nint.Zero)
            NativeMethods.DestroyIcon(_icon);
    }

    /// <summary>
    /// SaveBuffer bypasses the toggle path. Recording hotkeys toggle their mode; Hold bindings also
    /// pass their key to the recorder, while toggle bindings pass null.
    /// </summary>
    void OnHotkey(HotkeyAction action)
    {
        if (action == HotkeyAction.SaveBuffer)
        {
            _ = _recorder.SaveBufferAsync();
            return;
        }

        var binding = _settings.Hotkeys.Get(action);
        _recorder.Toggle(ModeOf(action), binding.Mode == HotkeyMode.Hold ? binding.Key : null);
    }

    /// <summary>
    /// The tick runs only from Recording until Idle; other states, such as Starting, leave the
    /// timer and notifications unchanged.
    /// </summary>
    void OnRecorderStateChanged()
    {
        UpdateTrayIcon(force: false);

        if (_recorder.State == RecorderState.Recording && _recorder.Session is { } session)
        {
            _notifier.RecordingStarted($"Запись: {ModeTitle(session.Mode)}", session.DeviceTitle);
            _tickCount = 0;
            _tick.Start();
        }
        else if (_recorder.State == RecorderState.Idle)
        {
            _tick.Stop();
            _notifier.RecordingStopped();
        }
    }

    void OnTick()
    {
        // The timer can fire after the session has ended, so a missing session is simply skipped.
        if (_recorder.Session is not { } session)
            return;

        _notifier.RecordingProgress(session.Elapsed, session.Level);
        if (++_tickCount % 5 == 0)
            UpdateTrayTooltip();
    }

    /// <summary>
    /// The title depends on why recording stopped; the detail line gives duration and file format,
    /// or the file count.
    /// </summary>
    void OnSaved(RecordingResult result, StopReason reason)
    {
        var title = reason switch
        {
            StopReason.Limit => $"Сохранено: сработало ограничение {result.LimitMinutes} мин",
            StopReason.Failure => "Запись прервана, файл сохранён",
            _ => "Сохранено"
        };

        Deliver(new NameRequest(result, title, $"Запись {OsdWindow.FormatTime(result.Duration)}, {FilesTitle(result)}"));
    }

    void OnBufferSaved(RecordingResult result)
    {
        // Rounds to whole seconds with a floor of one: 4.5 s becomes 5, and 0.3 s rounds to 0 and
        // is raised to 1.
        var seconds = Math.Max(1, Math.Round(result.Duration.TotalSeconds, MidpointRounding.AwayFromZero));
        Deliver(new NameRequest(
            result,
            $"Сохранены последние {seconds} с",
            $"Последние {seconds} с, {FilesTitle(result)}"));
    }

    /// <summary>
    /// Announces immediately when naming is off or the app is exiting; otherwise the request joins
    /// the queue and a prompt is shown if none is open.
    /// </summary>
    void Deliver(NameRequest request)
    {
        if (!_settings.Saving.AskName || _exiting)
        {
            Announce(request);
            return;
        }

        _names.Enqueue(request);
        ShowNextName();
    }

    /// <summary>
    /// Does nothing while a name window is open; OnNameClosed calls this again to show the next
    /// queued request.
    /// </summary>
    void ShowNextName()
    {
        if (_nameWindow != null || _exiting || !_names.TryDequeue(out var request))
            return;

        var window = new NameWindow(
            RecordingNames.CommonName(request.Result.Files),
            request.Detail,
            name => Rename(request, name));
        window.Closed += (_, _) => OnNameClosed(window, request);
        _nameWindow = window;
        window.Show();
    }

    /// <summary>
    /// Announces after the window closes, whether the user renamed or cancelled, using
    /// request.Result as Rename may have updated it.
    /// </summary>
    void OnNameClosed(NameWindow window, NameRequest request)
    {
        if (ReferenceEquals(_nameWindow, window))
            _nameWindow = null;
        if (_exiting)
            return;

        Announce(request);
        ShowNextName();
    }

    /// <summary>
    /// Returns null on success or a message for the name window to display. On success it replaces
    /// request.Result with the renamed paths so Announce reports the new names. Exceptions other
    /// than the three caught types propagate to the caller.
    /// </summary>
    static string? Rename(NameRequest request, string name)
    {
        try
        {
            var files = RecordingNames.Rename(request.Result.Files, name);
            request.Result = request.Result with { Files = files };
            Log.Info($"Запись переименована: {Path.GetFileName(files[0])}.");
            return null;
        }
        catch (ArgumentException)
        {
            return "Введите название или нажмите «Отмена».";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("Не удалось переименовать запись.", e);
            return $"Не удалось переименовать файл: {e.Message}";
        }
    }

    void Announce(NameRequest request)
    {
        _notifier.Saved(request.Result, request.Title);
        RunAfterRecord(request.Result);
    }

    /// <summary>
    /// One file yields its upper-cased extension, so "take.wav" becomes "WAV"; zero or several
    /// files yield a count.
    /// </summary>
    static string FilesTitle(RecordingResult result)
    {
        if (result.Files.Count != 1)
            return $"файлов: {result.Files.Count}";
        return Path.GetExtension(result.Files[0]).TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// Acts only on the first file; OpenInProgram with an empty program path matches no case and
    /// does nothing.
    /// </summary>
    void RunAfterRecord(RecordingResult result)
    {
        if (result.Files.Count == 0)
            return;

        var file = result.Files[0];
        var saving = _settings.Saving;
        switch (saving.AfterRecord)
        {
            case AfterRecordAction.OpenFolder:
                ShellActions.ShowInFolder(file);
                break;
            case AfterRecordAction.OpenFile:
                ShellActions.OpenFile(file);
                break;
            case AfterRecordAction.OpenInProgram when saving.Program.Length > 0:
                ShellActions.OpenWith(saving.Program, file);
                break;
        }
    }

    /// <summary>
    /// Idle shows the three record items; otherwise a single Stop item shows the hotkey of the mode
    /// being recorded. The buffer item depends on the saved setting but is greyed out while the
    /// replay buffer is not enabled.
    /// </summary>
    void ShowMenu()
    {
        var hotkeys = _settings.Hotkeys;
        List<TrayMenuItem> items = [];

        if (_recorder.State == RecorderState.Idle)
        {
            items.Add(new TrayMenuItem(MenuRecordOutput, "Записать аудиокарту", HotkeyNames.Format(hotkeys.Output)));
            items.Add(new TrayMenuItem(MenuRecordInput, "Записать микрофон", HotkeyNames.Format(hotkeys.Input)));
            items.Add(new TrayMenuItem(MenuRecordBoth, "Записать аудиокарту и микрофон", HotkeyNames.Format(hotkeys.Both)));
        }
        else
        {
            items.Add(new TrayMenuItem(MenuStop, "Остановить запись", HotkeyNames.Format(hotkeys.Get(ActionOf(_recorder.Mode)))));
        }

        if (_settings.Buffer.Enabled)
        {
            var title = $"Сохранить последние {_settings.Buffer.Seconds} с";
            items.Add(new TrayMenuItem(MenuSaveBuffer, title, HotkeyNames.Format(hotkeys.Buffer), Enabled: _replay.IsEnabled));
        }

        items.Add(TrayMenuItem.Separator);
        items.Add(new TrayMenuItem(MenuOpenFolder, "Открыть папку записей"));
        items.Add(new TrayMenuItem(MenuSettings, "Настройки", Bold: true));
        items.Add(TrayMenuItem.Separator);
        items.Add(new TrayMenuItem(MenuExit, "Выход"));

        // The chosen id is returned synchronously and dispatched at once.
        RunMenuCommand(TrayMenu.Show(_window.Handle, items));
    }

    void RunMenuCommand(int command)
    {
        switch (command)
        {
            case MenuRecordOutput: _recorder.Toggle(RecordingMode.Output); break;
            case MenuRecordInput: _recorder.Toggle(RecordingMode.Input); break;
            case MenuRecordBoth: _recorder.Toggle(RecordingMode.Both); break;
            case MenuStop: _recorder.Stop(StopReason.User); break;
            case MenuSaveBuffer: _ = _recorder.SaveBufferAsync(); break;
            case MenuOpenFolder: ShellActions.OpenFolder(RecordsFolder()); break;
            case MenuSettings: ShowSettings(); break;
            case MenuExit: _ = ExitAsync(); break;
        }
    }

    void OnWindowMessage(int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WmSettingChange || message == NativeMethods.WmDisplayChange)
        {
            var light = TaskbarTheme.IsLight();
            // A theme switch keeps the kind and size, so the icon is then redrawn by force.
            var themeChanged = light != _lightTaskbar;
            _lightTaskbar = light;
            UpdateTrayIcon(force: themeChanged);
        }
    }

    /// <summary>
    /// Resumes hotkeys in case the window suspended them while capturing keys.
    /// </summary>
    void OnSettingsClosed(SettingsWindow window)
    {
        if (ReferenceEquals(_settingsWindow, window))
            _settingsWindow = null;
        _hotkeys.Resume();
    }

    /// <summary>
    /// A new handle is rendered only when the icon kind or pixel size changed, or when forced after
    /// the tray was recreated or the taskbar theme switched. Otherwise only the tooltip is refreshed.
    /// </summary>
    void UpdateTrayIcon(bool force)
    {
        var kind = CurrentIconKind();
        var size = TrayIconSize();
        if (!force && _iconKind == kind && _iconSize == size)
        {
            _tray.Update(_icon, Tooltip());
            return;
        }

        // The new handle is put on the tray before the old one is destroyed, so the tray never
        // refers to a destroyed handle.
        var previous = _icon;
        _icon = IconRenderer.CreateTrayIcon(kind, size, _lightTaskbar);
        _iconKind = kind;
        _iconSize = size;
        _tray.Update(_icon, Tooltip());
        if (previous != nint.Zero)
            NativeMethods.DestroyIcon(previous);
    }

    void UpdateTrayTooltip()
    {
        _tray.Update(_icon, Tooltip());
    }

    /// <summary>
    /// Any non-Idle state, including Starting, uses the recorder's mode; modes other than Input and
    /// Both show the output icon.
    /// </summary>
    TrayIconKind CurrentIconKind()
    {
        if (_recorder.State == RecorderState.Idle)
            return _replay.IsActive ? TrayIconKind.IdleBuffer : TrayIconKind.Idle;

        return _recorder.Mode switch
        {
            RecordingMode.Input => TrayIconKind.RecordingInput,
            RecordingMode.Both => TrayIconKind.RecordingBoth,
            _ => TrayIconKind.RecordingOutput
        };
    }

    /// <summary>
    /// Priority: an active session shows mode and elapsed time, then Starting, then the idle hint
    /// with a buffer line when the replay buffer is active.
    /// </summary>
    string Tooltip()
    {
        if (_recorder.Session is { } session)
            return $"Perfect Audioshots{Environment.NewLine}Запись: {ModeTitle(session.Mode)}, {OsdWindow.FormatTime(session.Elapsed)}";
        if (_recorder.State == RecorderState.Starting)
            return $"Perfect Audioshots{Environment.NewLine}Запись начинается…";

        var tip = $"Perfect Audioshots{Environment.NewLine}{StartupHint()}";
        if (_replay.IsActive)
            tip += $"{Environment.NewLine}Буфер: последние {_settings.Buffer.Seconds} с";
        return tip;
    }

    string StartupHint()
    {
        var binding = _settings.Hotkeys.Output;
        return binding.IsAssigned
            ? $"{HotkeyNames.Format(binding)} - запись аудиокарты"
            : "Клавиша записи не назначена";
    }

    /// <summary>
    /// Uses the effective DPI of the primary monitor, falling back to 96 if the query fails; at 96
    /// DPI the small-icon metric is 16 pixels.
    /// </summary>
    static int TrayIconSize()
    {
        var dpi = NativeMethods.GetDpiForMonitor(
            NativeMethods.MonitorFromPoint(default, NativeMethods.MonitorDefaultToPrimary),
            NativeMethods.MdtEffectiveDpi, out var dpiX, out _) == 0 ? dpiX : 96;
        return NativeMethods.GetSystemMetricsForDpi(NativeMethods.SmCxSmIcon, dpi);
    }

    /// <summary>
    /// Always uses the output device. Errors are logged and shown rather than thrown, so StartAsync
    /// and ApplySettings carry on.
    /// </summary>
    async Task ConfigureReplayAsync()
    {
        var buffer = _settings.Buffer;
        var source = _sources.Get(CaptureKind.Output, _settings.Devices.Output);
        try
        {
            await _replay.ConfigureAsync(buffer.Enabled, buffer.Seconds, source);
        }
        catch (Exception e)
        {
            Log.Error("Буфер последних секунд не настроен.", e);
            _notifier.Error($"Буфер последних секунд не запущен: {e.Message}");
        }
    }

    /// <summary>
    /// During a session it returns the session's folder. Otherwise it creates the configured folder
    /// if needed and falls back to the default folder, whose own creation errors propagate.
    /// </summary>
    string RecordsFolder()
    {
        if (_recorder.Session is { } session)
            return session.Folder;

        try
        {
            Directory.CreateDirectory(_settings.Saving.Folder);
            return _settings.Saving.Folder;
        }
        catch (Exception e)
        {
            Log.Warn($"Папка записей недоступна: {e.Message}");
            Directory.CreateDirectory(AppPaths.DefaultRecordsFolder);
            return AppPaths.DefaultRecordsFolder;
        }
    }

    /// <summary>
    /// Re-registers the bindings of the current _settings after a failed apply; any failure here is
    /// only logged.
    /// </summary>
    void RestoreHotkeys()
    {
        var errors = _hotkeys.Apply(Bindings(_settings));
        if (errors.Count > 0)
            Log.Warn(DescribeHotkeyErrors(errors));
    }

    /// <summary>
    /// Called on first run only; a failure is logged and startup continues.
    /// </summary>
    void SaveDefaults()
    {
        try
        {
            _store.Save(_settings);
        }
        catch (Exception e)
        {
            Log.Warn($"Не удалось записать настройки по умолчанию: {e.Message}");
        }
    }

    void RefreshAutostart()
    {
        try
        {
            _autostart.Refresh(AppPaths.ExePath);
        }
        catch (Exception e)
        {
            Log.Warn($"Не удалось обновить автозагрузку: {e.Message}");
        }
    }

    /// <summary>
    /// Returns null when the requested state already holds or the change succeeds, otherwise the
    /// exception message for ApplySettings to report.
    /// </summary>
    string? ApplyAutostart(bool enabled)
    {
        try
        {
            if (enabled == _autostart.IsEnabled())
                return null;
            if (enabled)
                _autostart.Enable(AppPaths.ExePath);
            else
                _autostart.Disable();
            Log.Info(enabled ? "Автозагрузка включена." : "Автозагрузка выключена.");
            return null;
        }
        catch (Exception e)
        {
            Log.Error("Не удалось изменить автозагрузку.", e);
            return e.Message;
        }
    }

    /// <summary>
    /// Runs on the thread pool at startup and only logs which formats are available.
    /// </summary>
    static void ProbeFormats()
    {
        foreach (var format in Enum.GetValues<AudioFileFormat>())
            Log.Info($"Формат {AudioSinks.Title(format)}: {(AudioSinks.IsAvailable(format) ? "доступен" : "недоступен")}.");
    }

    /// <summary>
    /// SaveBuffer is included only when the buffer is enabled, so a disabled buffer's keys are
    /// neither registered nor checked for duplicates.
    /// </summary>
    Dictionary<HotkeyAction, HotkeyBinding> Bindings(AppSettings settings)
    {
        var bindings = new Dictionary<HotkeyAction, HotkeyBinding>
        {
            [HotkeyAction.RecordOutput] = settings.Hotkeys.Output,
            [HotkeyAction.RecordInput] = settings.Hotkeys.Input,
            [HotkeyAction.RecordBoth] = settings.Hotkeys.Both
        };
        if (settings.Buffer.Enabled)
            bindings[HotkeyAction.SaveBuffer] = settings.Hotkeys.Buffer;
        return bindings;
    }

    static string DescribeHotkeyErrors(IReadOnlyList<HotkeyError> errors)
    {
        var names = string.Join(", ", errors.Select(e => HotkeyNames.Format(e.Binding)));
        return $"Не удалось занять клавиши: {names}. Выберите другие в настройках.";
    }

    /// <summary>
    /// ModeOf and ActionOf are inverse mappings that fall back to output. ModeOf(SaveBuffer) would
    /// give Output, but OnHotkey handles SaveBuffer before calling it.
    /// </summary>
    public static RecordingMode ModeOf(HotkeyAction action) => action switch
    {
        HotkeyAction.RecordInput => RecordingMode.Input,
        HotkeyAction.RecordBoth => RecordingMode.Both,
        _ => RecordingMode.Output
    };

    public static HotkeyAction ActionOf(RecordingMode mode) => mode switch
    {
        RecordingMode.Input => HotkeyAction.RecordInput,
        RecordingMode.Both => HotkeyAction.RecordBoth,
        _ => HotkeyAction.RecordOutput
    };

    /// <summary>
    /// User-visible labels used in notifications, the tooltip and duplicate-hotkey messages.
    /// </summary>
    public static string ModeTitle(RecordingMode mode) => mode switch
    {
        RecordingMode.Input => "микрофон",
        RecordingMode.Both => "аудиокарта и микрофон",
        _ => "аудиокарта"
    };

    public static string ActionTitle(HotkeyAction action) => action switch
    {
        HotkeyAction.RecordInput => "микрофон",
        HotkeyAction.RecordBoth => "аудиокарта и микрофон",
        HotkeyAction.SaveBuffer => "последние секунды",
        _ => "аудиокарта"
    };
}
