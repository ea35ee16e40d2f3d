/*
 * Holds editable copies of the application settings for the settings window. Numeric entry fields
 * are kept as invariant-culture strings, and hotkey modes are held apart from their key bindings.
 * The constructor copies values out of an AppSettings instance, and setters raise change
 * notifications, including those for dependent display properties. ToSettings writes the fields
 * back into a clone of the original settings and normalizes the result. SetDevices is called once
 * per capture kind to refill a device list while keeping the chosen device, and the level and
 * status properties are not set anywhere in this class.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PerfectAudioshots.Audio;
using PerfectAudioshots.Core;
using PerfectAudioshots.Settings;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.UI;

/// <summary>
/// Настройки, собранные в одном окне: горячие клавиши с режимом,
/// источники и громкость входа, папка и имя файла, формат и качество, действие после записи,
/// звуковой и экранный отклик, автозапуск и версия.
///
/// Бинды полей намеренно инвариантны: в ru-RU ввод "600"
/// иначе превращается во фразу о тысячах, а "20.5" не даёт перехода на следующее поле. Формат
/// с группировкой и двумя знаками получают показ тех же цифр.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>Пункт списка устройств, при котором берётся устройство по умолчанию.</summary>
    public const string DefaultDevice = "";

    /// <summary>
    /// ToSettings clones this object, so any value this view model does not edit keeps what was
    /// loaded.
    /// </summary>
    private readonly AppSettings _source;

    public ObservableCollection<DeviceInfo> OutputDevices { get; } = [];
    public ObservableCollection<DeviceInfo> InputDevices { get; } = [];

    /// <summary>
    /// Each bitrate from the normalizer list becomes a choice labelled with its number, so a value
    /// of 192 shows as "192 кбит/с".
    /// </summary>
    public IReadOnlyList<Choice<int>> Mp3Bitrates { get; } = SettingsNormalizer.Mp3Bitrates
        .Select(value => new Choice<int>(value, $"{value} кбит/с")).ToList();
    public IReadOnlyList<Choice<int>> AacBitrates { get; } = SettingsNormalizer.AacBitrates
        .Select(value => new Choice<int>(value, $"{value} кбит/с")).ToList();
    public IReadOnlyList<Choice<AfterRecordAction>> AfterRecordChoices { get; } =
    [
        new(AfterRecordAction.Nothing, "Ничего не делать"),
        new(AfterRecordAction.OpenFolder, "Открыть папку с файлом"),
        new(AfterRecordAction.OpenFile, "Открыть файл программой по умолчанию"),
        new(AfterRecordAction.OpenInProgram, "Открыть в выбранной программе"),
    ];
    public IReadOnlyList<Choice<OsdCorner>> CornerChoices { get; } =
    [
        new(OsdCorner.TopRight, "Справа сверху"),
        new(OsdCorner.TopLeft, "Слева сверху"),
        new(OsdCorner.BottomRight, "Справа снизу"),
        new(OsdCorner.BottomLeft, "Слева снизу"),
    ];

    public SettingsViewModel(AppSettings settings, bool autostart, bool autostartBlocked,
        IReadOnlyList<AudioFileFormat> formats, string settingsPath)
    {
        _source = settings;
        _outputKeys = settings.Hotkeys.Output;
        _inputKeys = settings.Hotkeys.Input;
        _bothKeys = settings.Hotkeys.Both;
        _bufferKeys = settings.Hotkeys.Buffer;
        // Each mode is copied out of its binding so it can be edited on its own; ToSettings puts
        // the modes back, and the buffer hotkey gets no mode of its own here.
        _outputMode = settings.Hotkeys.Output.Mode;
        _inputMode = settings.Hotkeys.Input.Mode;
        _bothMode = settings.Hotkeys.Both.Mode;
        // MaxMinutes and BufferSeconds become invariant text so that ParseInt, which also uses the
        // invariant culture, reads back exactly what was written here.
        _maxMinutes = settings.Limits.MaxMinutes.ToString(CultureInfo.InvariantCulture);
        // A null device id in the stored settings is shown as DefaultDevice, and ToSettings turns
        // DefaultDevice back into null.
        _outputDevice = settings.Devices.Output ?? DefaultDevice;
        _inputDevice = settings.Devices.Input ?? DefaultDevice;
        _inputGainDb = settings.Devices.InputGainDb;
        _separateTracks = settings.Devices.SeparateTracks;
        _folder = settings.Saving.Folder;
        _prefix = settings.Saving.Prefix;
        _format = settings.Saving.Format;
        _mp3Bitrate = settings.Saving.Mp3Bitrate;
        _aacBitrate = settings.Saving.AacBitrate;
        _afterRecord = settings.Saving.AfterRecord;
        _askName = settings.Saving.AskName;
        _program = settings.Saving.Program;
        _sound = settings.Feedback.Sound;
        _soundVolume = settings.Feedback.SoundVolume;
        _overlay = settings.Feedback.Overlay;
        _corner = settings.Feedback.Corner;
        _savedNotice = settings.Feedback.SavedNotice;
        _bufferEnabled = settings.Buffer.Enabled;
        _bufferSeconds = settings.Buffer.Seconds.ToString(CultureInfo.InvariantCulture);
        _bufferPrepend = settings.Buffer.Prepend;
        _autostart = autostart;
        AutostartBlocked = autostartBlocked;

        // These flags come only from the formats passed in; the stored Format is not checked
        // against them here.
        IsMp3Available = formats.Contains(AudioFileFormat.Mp3);
        IsM4aAvailable = formats.Contains(AudioFileFormat.M4a);
        IsFlacAvailable = formats.Contains(AudioFileFormat.Flac);
        SettingsPath = settingsPath;
        // ToString(3) keeps three version components, such as "1.2.3"; with no assembly version
        // the null-conditional call leaves only the prefix text.
        Version = "Версия " + typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3);
    }

    public bool AutostartBlocked { get; }
    public bool IsMp3Available { get; }
    public bool IsM4aAvailable { get; }
    public bool IsFlacAvailable { get; }
    public string SettingsPath { get; }
    public string Version { get; }

    #region Горячие клавиши.

    private HotkeyBinding _outputKeys;
    public HotkeyBinding OutputKeys { get => _outputKeys; set => SetField(ref _outputKeys, value); }

    private HotkeyBinding _inputKeys;
    public HotkeyBinding InputKeys { get => _inputKeys; set => SetField(ref _inputKeys, value); }

    private HotkeyBinding _bothKeys;
    public HotkeyBinding BothKeys { get => _bothKeys; set => SetField(ref _bothKeys, value); }

    private HotkeyBinding _bufferKeys;
    public HotkeyBinding BufferKeys { get => _bufferKeys; set => SetField(ref _bufferKeys, value); }

    /// <summary>
    /// ToSettings copies these modes into the bindings, so whatever mode is set inside OutputKeys,
    /// InputKeys or BothKeys is overwritten on save.
    /// </summary>
    private HotkeyMode _outputMode;
    public HotkeyMode OutputMode { get => _outputMode; set => SetField(ref _outputMode, value); }

    private HotkeyMode _inputMode;
    public HotkeyMode InputMode { get => _inputMode; set => SetField(ref _inputMode, value); }

    private HotkeyMode _bothMode;
    public HotkeyMode BothMode { get => _bothMode; set => SetField(ref _bothMode, value); }

    private string _maxMinutes;
    public string MaxMinutes { get => _maxMinutes; set => SetField(ref _maxMinutes, value); }

    #endregion

    #region Источники.

    private string _outputDevice;
    /// <summary>
    /// A null coming from the bound selector becomes DefaultDevice, so this setter never stores
    /// null.
    /// </summary>
    public string OutputDevice { get => _outputDevice; set => SetField(ref _outputDevice, value ?? DefaultDevice); }

    private string _inputDevice;
    public string InputDevice { get => _inputDevice; set => SetField(ref _inputDevice, value ?? DefaultDevice); }

    private double _inputGainDb;
    public double InputGainDb
    {
        get => _inputGainDb;
        // The gain is rounded to whole decibels before storing, so 2.6 becomes 3, and
        // InputGainText is re-announced only when the rounded value changes: setting 3.2 after 3
        // raises nothing.
        set { if (SetField(ref _inputGainDb, Math.Round(value))) OnPropertyChanged(nameof(InputGainText)); }
    }

    /// <summary>
    /// Only positive values get an explicit plus sign: 3 gives "+3 дБ", -4 gives "-4 дБ" and 0
    /// gives "0 дБ".
    /// </summary>
    public string InputGainText => _inputGainDb > 0 ? $"+{_inputGainDb:0} дБ" : $"{_inputGainDb:0} дБ";

    private bool _separateTracks;
    public bool SeparateTracks { get => _separateTracks; set => SetField(ref _separateTracks, value); }

    #endregion

    #region Сохранение.

    private string _folder;
    public string Folder { get => _folder; set => SetField(ref _folder, value); }

    private string _prefix;
    /// <summary>
    /// FileNamePreview is built from the prefix, so a changed prefix also re-announces the preview.
    /// </summary>
    public string Prefix { get => _prefix; set { if (SetField(ref _prefix, value)) OnPropertyChanged(nameof(FileNamePreview)); } }

    private AudioFileFormat _format;
    public AudioFileFormat Format
    {
        get => _format;
        set
        {
            // An unchanged format returns early; a real change alters the preview's extension and
            // which bitrate selector is visible.
            if (!SetField(ref _format, value)) return;
            OnPropertyChanged(nameof(FileNamePreview));
            OnPropertyChanged(nameof(ShowMp3Quality));
            OnPropertyChanged(nameof(ShowAacQuality));
        }
    }

    /// <summary>
    /// Пример имени, собранного по тем же правилам, что и у готового файла.
    /// </summary>
    public string FileNamePreview =>
        FileNamer.Name(FileNamer.SanitizePrefix(_prefix), DateTime.Now, "", AudioSinks.Extension(_format));

    /// <summary>
    /// Only MP3 and M4a offer a quality choice; every other format hides both selectors.
    /// </summary>
    public bool ShowMp3Quality => _format == AudioFileFormat.Mp3;
    public bool ShowAacQuality => _format == AudioFileFormat.M4a;

    private int _mp3Bitrate;
    public int Mp3Bitrate { get => _mp3Bitrate; set => SetField(ref _mp3Bitrate, value); }

    private int _aacBitrate;
    public int AacBitrate { get => _aacBitrate; set => SetField(ref _aacBitrate, value); }

    private AfterRecordAction _afterRecord;
    public AfterRecordAction AfterRecord
    {
        get => _afterRecord;
        // The program path field is shown only for OpenInProgram, so ShowProgram must be
        // re-announced with each change of action.
        set { if (SetField(ref _afterRecord, value)) OnPropertyChanged(nameof(ShowProgram)); }
    }

    private bool _askName;
    public bool AskName { get => _askName; set => SetField(ref _askName, value); }

    public bool ShowProgram => _afterRecord == AfterRecordAction.OpenInProgram;

    private string _program;
    public string Program { get => _program; set => SetField(ref _program, value); }

    #endregion

    #region Звук и экран.

    private bool _sound;
    public bool Sound { get => _sound; set => SetField(ref _sound, value); }

    private double _soundVolume;
    public double SoundVolume
    {
        get => _soundVolume;
        // As with the gain, volume is rounded on entry, so the int cast in ToSettings loses
        // nothing.
        set { if (SetField(ref _soundVolume, Math.Round(value))) OnPropertyChanged(nameof(SoundVolumeText)); }
    }

    public string SoundVolumeText => $"{_soundVolume:0} %";

    private bool _overlay;
    public bool Overlay { get => _overlay; set => SetField(ref _overlay, value); }

    private OsdCorner _corner;
    public OsdCorner Corner { get => _corner; set => SetField(ref _corner, value); }

    private bool _savedNotice;
    public bool SavedNotice { get => _savedNotice; set => SetField(ref _savedNotice, value); }

    #endregion

    #region Буфер и запись запуска.

    private bool _bufferEnabled;
    public bool BufferEnabled { get => _bufferEnabled; set => SetField(ref _bufferEnabled, value); }

    private string _bufferSeconds;
    public string BufferSeconds
    {
        get => _bufferSeconds;
        // Any edit of the seconds text re-announces the memory estimate, even while the text is
        // not yet a valid number.
        set { if (SetField(ref _bufferSeconds, value)) OnPropertyChanged(nameof(BufferMemoryText)); }
    }

    public string BufferMemoryText
    {
        get
        {
            // Unparseable text counts as the minimum, and the result is clamped to the normalizer
            // range: "abc" shows the minimum's memory, and a figure above the maximum shows the
            // maximum's.
            int seconds = Math.Clamp(ParseInt(_bufferSeconds, SettingsNormalizer.MinBufferSeconds),
                SettingsNormalizer.MinBufferSeconds, SettingsNormalizer.MaxBufferSeconds);
            // Оценка для 48 кГц, стерео, 32-битный float.
            double megabytes = seconds * (double)AudioFormat.SampleRate * AudioFormat.Channels * sizeof(float) / 1024 / 1024;
            // Bytes are seconds × sample rate × channels × 4, divided by 1024 twice; with 48000
            // and 2 channels, 60 seconds gives 23,040,000 bytes, about 21.97, shown as "22".
            return $"Займёт около {megabytes:0} МБ памяти.";
        }
    }

    private bool _bufferPrepend;
    public bool BufferPrepend { get => _bufferPrepend; set => SetField(ref _bufferPrepend, value); }

    private bool _autostart;
    public bool Autostart { get => _autostart; set => SetField(ref _autostart, value); }

    #endregion

    #region Показания.

    private double _outputLevel;
    public double OutputLevel { get => _outputLevel; set => SetField(ref _outputLevel, value); }

    private double _inputLevel;
    public double InputLevel { get => _inputLevel; set => SetField(ref _inputLevel, value); }

    private string _status = "";
    public string Status { get => _status; set => SetField(ref _status, value); }

    private bool _statusIsError;
    public bool StatusIsError { get => _statusIsError; set => SetField(ref _statusIsError, value); }

    #endregion

    /// <summary>
    /// Fills the output list for Output and the input list for any other kind, keeping the
    /// current selection.
    /// </summary>
    public void SetDevices(CaptureKind kind, IReadOnlyList<DeviceInfo> devices)
    {
        // The kind picks both the list to refill and the field holding its current selection, so
        // the two always belong to the same device type.
        var target = kind == CaptureKind.Output ? OutputDevices : InputDevices;
        string selected = kind == CaptureKind.Output ? _outputDevice : _inputDevice;

        // The selection is read before Clear and written back below, so anything the setter
        // received while the list was empty is discarded.
        target.Clear();
        // Null device ids are mapped to DefaultDevice so they compare equal to the stored
        // selection values.
        foreach (var device in devices) target.Add(device with { Id = device.Id ?? DefaultDevice });

        // Устройство могло отключиться с момента прошлого запуска: пункт всё равно показывается,
        // иначе при сохранении оно потерялось бы из настроек.
        if (selected != DefaultDevice && target.All(device => device.Id != selected))
            target.Add(new DeviceInfo(selected, "Отключённое устройство"));

        if (kind == CaptureKind.Output)
        {
            // The field is written directly and then announced, which makes the bound selector
            // pick the preserved id from the refilled list.
            _outputDevice = selected;
            OnPropertyChanged(nameof(OutputDevice));
        }
        else
        {
            _inputDevice = selected;
            OnPropertyChanged(nameof(InputDevice));
        }
    }

    /// <summary>Исходные параметры, в которых поля настроек переразложены обратно.</summary>
    public AppSettings ToSettings()
    {
        // Working on a clone leaves _source untouched, so ToSettings can be called more than once
        // with the same base values.
        var settings = SettingsStore.Clone(_source);

        settings.Hotkeys.Output = _outputKeys with { Mode = _outputMode };
        settings.Hotkeys.Input = _inputKeys with { Mode = _inputMode };
        settings.Hotkeys.Both = _bothKeys with { Mode = _bothMode };
        // The buffer hotkey always saves with Toggle mode, whatever mode BufferKeys carried.
        settings.Hotkeys.Buffer = _bufferKeys with { Mode = HotkeyMode.Toggle };
        // Text that is not an integer keeps the stored value: "12a" or an emptied field leaves
        // MaxMinutes as loaded.
        settings.Limits.MaxMinutes = ParseInt(_maxMinutes, settings.Limits.MaxMinutes);

        // DefaultDevice goes back to null so that the stored settings keep a null device id for
        // the default device.
        settings.Devices.Output = _outputDevice == DefaultDevice ? null : _outputDevice;
        settings.Devices.Input = _inputDevice == DefaultDevice ? null : _inputDevice;
        settings.Devices.InputGainDb = _inputGainDb;
        settings.Devices.SeparateTracks = _separateTracks;

        // Folder and Program are trimmed, while Prefix is saved as typed; only the preview runs
        // SanitizePrefix here.
        settings.Saving.Folder = _folder.Trim();
        settings.Saving.Prefix = _prefix;
        settings.Saving.Format = _format;
        settings.Saving.Mp3Bitrate = _mp3Bitrate;
        settings.Saving.AacBitrate = _aacBitrate;
        settings.Saving.AfterRecord = _afterRecord;
        settings.Saving.AskName = _askName;
        settings.Saving.Program = _program.Trim();

        settings.Feedback.Sound = _sound;
        settings.Feedback.SoundVolume = (int)_soundVolume;
        settings.Feedback.Overlay = _overlay;
        settings.Feedback.Corner = _corner;
        settings.Feedback.SavedNotice = _savedNotice;

        settings.Buffer.Enabled = _bufferEnabled;
        // As with MaxMinutes, unparseable seconds fall back to the loaded value rather than to the
        // minimum the memory estimate uses.
        settings.Buffer.Seconds = ParseInt(_bufferSeconds, settings.Buffer.Seconds);
        settings.Buffer.Prepend = _bufferPrepend;

        // Normalize runs after every field is written, so it sees the final combined values rather
        // than the loaded ones.
        SettingsNormalizer.Normalize(settings);
        return settings;
    }

    /// <summary>Разбор целого поля: при неверном вводе подставляется прежнее значение.</summary>
    private static int ParseInt(string text, int fallback) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
}
