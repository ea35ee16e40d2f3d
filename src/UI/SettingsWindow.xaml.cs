/*
 * Edits a cloned copy of the controller's settings through a SettingsViewModel and hands them back
 * only through ApplySettings when saving. A serialized baseline and the autostart flag, both
 * captured at construction, let closing detect unsaved edits and ask about them. While the Sound
 * page is shown, two level monitors are polled by an 80 ms timer, and a version counter discards
 * monitors whose asynchronous start was overtaken by a stop. Hotkey boxes suspend the controller's
 * hotkeys while any box is editing, and each new combination is checked against the other boxes
 * and then against the controller.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;

using PerfectAudioshots.Audio;
using PerfectAudioshots.Core;
using PerfectAudioshots.Feedback;
using PerfectAudioshots.Hotkeys;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Settings;
using PerfectAudioshots.Types;
using PerfectAudioshots.UI.Controls;

namespace PerfectAudioshots.UI;

/// <summary>Native settings window with local navigation.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>Page with the live level meters.</summary>
    private const int SoundPage = 1;
    /// <summary>
    /// Peaks at or below -60 dB show an empty bar; Meter uses this value both as the level of
    /// silence and as the span of the scale.
    /// </summary>
    private const double MeterFloorDb = -60.0;

    private readonly AppController _controller;
    private readonly SettingsViewModel _model;
    private readonly DispatcherTimer _meters;
    private readonly StackPanel[] _pages;
    private readonly HotkeyBox[] _hotkeyBoxes;
    /// <summary>
    /// The settings as first shown, in serialized form; HasChanges compares a fresh serialization
    /// against it.
    /// </summary>
    private readonly string _baseline;
    private readonly bool _baselineAutostart;
    private LevelMonitor? _outputMonitor;
    private LevelMonitor? _inputMonitor;
    /// <summary>
    /// Every StopMeters increments this, so StartMetersAsync can tell after its awaits whether a
    /// stop happened in the meantime.
    /// </summary>
    private int _meterVersion;
    /// <summary>
    /// Once set, OnWindowClosing lets the close through without asking again.
    /// </summary>
    private bool _closeDecided;

    /// <summary>Creates the window from a copy of the current settings.</summary>
    /// <param name="controller">The controller whose settings are being edited.</param>
    public SettingsWindow(AppController controller)
    {
        InitializeComponent();
        // Runs after InitializeComponent so it clamps the size the markup set.
        FitToScreen();
        _controller = controller;
        _model = new SettingsViewModel(
            SettingsStore.Clone(controller.Settings),
            controller.AutostartEnabled,
            controller.AutostartBlocked,
            controller.AvailableFormats(),
            controller.SettingsPath);
        DataContext = _model;
        // The baseline comes from ToSettings rather than from the original object, so converting
        // through the model alone never counts as a change.
        _baseline = SettingsStore.Serialize(_model.ToSettings());
        _baselineAutostart = _model.Autostart;
        // The order must match the navigation items: OnNavChanged shows the page at
        // Nav.SelectedIndex, and SoundPage (1) refers to PageSound.
        _pages = [PageRecord, PageSound, PageSave, PageNotify, PageBuffer, PageSystem];
        _hotkeyBoxes = [OutputKeysBox, InputKeysBox, BothKeysBox, BufferKeysBox];
        _meters = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _meters.Tick += (_, _) => UpdateMeters();
        AppIcon.Source = IconRenderer.RenderAppIcon(40);
        foreach (var box in _hotkeyBoxes)
        {
            box.EditingStarted += OnHotkeyEditingStarted;
            box.EditingFinished += OnHotkeyEditingFinished;
            box.HotkeyEntered += OnHotkeyEntered;
        }
        if (controller.IsFirstRun)
        {
            _model.Status = "Проверьте клавиши, папку записей и автозагрузку в разделе «Система», затем нажмите «Сохранить».";
        }
        SourceInitialized += (_, _) => WindowCorners.Round(this);
        Loaded += async (_, _) => await LoadDevicesAsync();
        Closing += OnWindowClosing;
        Closed += (_, _) => Cleanup();
        PreviewKeyDown += OnWindowKeyDown;
        _controller.DevicesChanged += OnDevicesChanged;
    }

    private async Task LoadDevicesAsync()
    {
        // Output devices are listed before input devices, one await after the other.
        var outputs = await _controller.ListDevicesAsync(CaptureKind.Output);
        var inputs = await _controller.ListDevicesAsync(CaptureKind.Input);
        _model.SetDevices(CaptureKind.Output, outputs);
        _model.SetDevices(CaptureKind.Input, inputs);
    }

    private async void OnDevicesChanged()
    {
        // Reloads both lists, then restarts the meters only if the Sound page is showing, so they
        // pick up the new devices.
        await LoadDevicesAsync();
        if (Nav.SelectedIndex == SoundPage)
        {
            await StartMetersAsync();
        }
    }

    private async void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the call arriving before the constructor has assigned _pages.
        if (_pages is null)
        {
            return;
        }
        for (var page = 0; page < _pages.Length; page++)
        {
            _pages[page].Visibility = page == Nav.SelectedIndex
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        if (Nav.SelectedIndex == SoundPage)
        {
            await StartMetersAsync();
        }
        else
        {
            StopMeters();
        }
    }

    private async void OnDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has loaded.
        if (IsLoaded && Nav.SelectedIndex == SoundPage)
        {
            await StartMetersAsync();
        }
    }

    private async Task StartMetersAsync()
    {
        // Bumps the version and releases the current monitors before new ones are requested.
        StopMeters();
        var version = _meterVersion;
        var outputId = DeviceId(_model.OutputDevice);
        var inputId = DeviceId(_model.InputDevice);
        var output = await _controller.StartLevelMonitorAsync(CaptureKind.Output, outputId);
        var input = await _controller.StartLevelMonitorAsync(CaptureKind.Input, inputId);
        // If a stop ran during the awaits (page switch, device change, close) or the window is
        // hidden, the monitors just started are disposed instead of stored. Only the latest start
        // keeps its monitors.
        if (version != _meterVersion || !IsVisible)
        {
            output?.Dispose();
            input?.Dispose();
            return;
        }
        _outputMonitor = output;
        _inputMonitor = input;
        _meters.Start();
    }

    private void StopMeters()
    {
        _meterVersion++;
        _meters.Stop();
        _outputMonitor?.Dispose();
        _inputMonitor?.Dispose();
        _outputMonitor = null;
        _inputMonitor = null;
        _model.OutputLevel = 0.0;
        _model.InputLevel = 0.0;
    }

    private void UpdateMeters()
    {
        // A missing monitor reads as silence. Meter maps the peak to 0..1, and Smooth blends it
        // with the bar's current height.
        _model.OutputLevel = Smooth(_model.OutputLevel, Meter(_outputMonitor?.TakePeak() ?? 0f));
        _model.InputLevel = Smooth(_model.InputLevel, Meter(_inputMonitor?.TakePeak() ?? 0f));
    }

    private void OnHotkeyEditingStarted(HotkeyBox box)
    {
        _controller.SuspendHotkeys();
        SetStatus("Нажмите сочетание клавиш. Esc - отмена.", error: false);
    }

    private void OnHotkeyEditingFinished(HotkeyBox box)
    {
        // Several boxes can be editing at once; hotkeys resume only after the last one finishes.
        if (_hotkeyBoxes.Any(item => item.IsEditing))
        {
            return;
        }
        _controller.ResumeHotkeys();
        // An error, such as a conflict, stays visible after editing ends; only a neutral prompt is
        // cleared.
        if (!_model.StatusIsError)
        {
            SetStatus(string.Empty, error: false);
        }
    }

    private void OnHotkeyEntered(HotkeyBox box)
    {
        var binding = box.Hotkey;
        if (!binding.IsAssigned)
        {
            SetStatus("Сочетание убрано.", error: false);
            return;
        }
        // Compares against every other box with SameKeys, so one combination cannot be bound to
        // two actions.
        if (_hotkeyBoxes.Any(item => !ReferenceEquals(item, box) && item.Hotkey.SameKeys(binding)))
        {
            SetStatus(HotkeyNames.Format(binding)
                + " уже назначено другому действию.", error: true);
            return;
        }
        // A null result means the controller found no problem; otherwise the text is shown after
        // the combination.
        var problem = _controller.ProbeHotkey(binding);
        if (problem is not null)
        {
            SetStatus(HotkeyNames.Format(binding) + ": " + problem + ".", error: true);
            return;
        }
        SetStatus(HotkeyNames.Format(binding) + " свободно.", error: false);
    }

    /// <summary>Closes without asking about unsaved changes.</summary>
    public void CloseWithoutAsking()
    {
        _closeDecided = true;
        Close();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (Save())
        {
            CloseWithoutAsking();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => CloseWithoutAsking();

    /// <summary>Validates and writes the settings; keeps the window open on problems.</summary>
    /// <returns><see langword="true"/> when the settings were written.</returns>
    private bool Save()
    {
        // An empty list means the settings were written; otherwise all problems are joined into
        // one error status and the window stays open.
        var problems = _controller.ApplySettings(_model.ToSettings(), _model.Autostart);
        if (problems.Count == 0)
        {
            return true;
        }
        SetStatus(string.Join(" ", problems), error: true);
        return false;
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Closes freely after an explicit save or cancel, or when nothing differs from the
        // baseline.
        if (_closeDecided || !HasChanges())
        {
            return;
        }
        var result = MessageBox.Show(this, "Сохранить изменения в настройках?",
            "Perfect Audioshots", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No closes without saving. Yes closes only if Save succeeds. Cancel, or a failed save,
        // sets e.Cancel and keeps the window open with the error shown.
        if (result == MessageBoxResult.No || (result == MessageBoxResult.Yes && Save()))
        {
            _closeDecided = true;
            return;
        }
        e.Cancel = true;
    }

    private bool HasChanges() =>
        _model.Autostart != _baselineAutostart
        || SettingsStore.Serialize(_model.ToSettings()) != _baseline;

    private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Папка для записей" };
        // A starting folder is set only when the current one exists; otherwise the dialog opens at
        // its own default.
        if (Directory.Exists(_model.Folder))
        {
            dialog.InitialDirectory = _model.Folder;
        }
        if (dialog.ShowDialog(this) == true)
        {
            _model.Folder = dialog.FolderName;
        }
    }

    private void OnBrowseProgramClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Программа для открытия записей", Filter = "Программы (*.exe)|*.exe" };
        if (dialog.ShowDialog(this) == true)
        {
            _model.Program = dialog.FileName;
        }
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ShellActions.OpenFolder(_model.Folder);
        }
        catch (Exception problem)
        {
            SetStatus("Папка недоступна: " + problem.Message, error: true);
        }
    }

    private void OnOpenDataFolderClick(object sender, RoutedEventArgs e) => ShellActions.OpenFolder(AppPaths.DataFolder);

    private void OnOpenLogClick(object sender, RoutedEventArgs e)
    {
        // The log name is today's local date plus ".log". If that file does not exist yet, the log
        // folder opens instead.
        var log = Path.Combine(AppPaths.LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        if (File.Exists(log))
        {
            ShellActions.OpenFile(log);
        }
        else
        {
            ShellActions.OpenFolder(AppPaths.LogFolder);
        }
    }

    /// <summary>
    /// The cast truncates the volume to a whole number.
    /// </summary>
    private void OnPreviewCueClick(object sender, RoutedEventArgs e) => _controller.PreviewCue((int)_model.SoundVolume);

    /// <summary>
    /// Marks typed text as handled, which discards it, when any character is not a digit.
    /// </summary>
    private void OnDigitsOnly(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(char.IsDigit);

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // While a hotkey box is editing, Escape is left to the box to cancel the edit.
        if (e.Key != Key.Escape || _hotkeyBoxes.Any(item => item.IsEditing))
        {
            return;
        }
        e.Handled = true;
        // Close goes through OnWindowClosing, so unsaved changes still prompt.
        Close();
    }

    private void SetStatus(string text, bool error)
    {
        _model.StatusIsError = error;
        _model.Status = text;
    }

    private void FitToScreen()
    {
        var area = SystemParameters.WorkArea;
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
    }

    private void Cleanup()
    {
        // Runs on Closed: stops the meters and unsubscribes, so the controller's event no longer
        // references this window.
        StopMeters();
        _controller.DevicesChanged -= OnDevicesChanged;
    }

    /// <summary>
    /// The "default device" entry becomes null; any other value passes through as a device id.
    /// </summary>
    private static string? DeviceId(string value) => value == SettingsViewModel.DefaultDevice ? null : value;

    /// <summary>Maps a peak amplitude to 0..1 using a -60 dB floor.</summary>
    /// <param name="peak">A peak in the 0..1 range; 0 means silence.</param>
    private static double Meter(float peak)
    {
        // A peak of 0.1 gives -20 dB and a bar of (-20 + 60) / 60 ≈ 0.67. A peak of 1 gives 0 dB
        // and a full bar. A peak of 0.001 or silence gives -60 dB and an empty bar. Values outside
        // the range are clamped.
        var db = peak > 0 ? 20 * Math.Log10(peak) : MeterFloorDb;
        return Math.Clamp((db - MeterFloorDb) / -MeterFloorDb, 0.0, 1.0);
    }

    /// <summary>Makes the bar rise instantly and fall gradually between 80 ms ticks.</summary>
    private static double Smooth(double current, double target) =>
        target >= current ? target : current * 0.85 + target * 0.15;
}
