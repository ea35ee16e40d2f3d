/*
 * Loads, repairs, saves and copies the application settings as JSON. SettingsStore.Load reads the
 * file, deserializes it with lenient options and passes the result through SettingsNormalizer. The
 * normalizer fills in missing sections and forces each value into its allowed range. Unreadable or
 * corrupt files fall back to defaults with a message. Save writes through a temporary file, and
 * Clone makes a deep copy by a serialization round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PerfectAudioshots.Core;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Settings;

public static class SettingsNormalizer
{
    public const int MinBufferSeconds = 5;
    public const int MaxBufferSeconds = 300;
    public const int MaxLimitMinutes = 1440;
    public const double MinGainDb = -12;
    public const double MaxGainDb = 24;

    public static readonly int[] Mp3Bitrates = [128, 192, 256, 320];
    public static readonly int[] AacBitrates = [96, 128, 160, 192];

    public static void Normalize(AppSettings settings)
    {
        // Whatever version the file had, it is written back as 1.
        settings.Version = 1;

        // Sections that are absent or null in the JSON are replaced with default instances so that
        // the code below can dereference them.
        settings.Hotkeys ??= new HotkeySettings();
        settings.Devices ??= new DeviceSettings();
        settings.Saving ??= new SaveSettings();
        settings.Feedback ??= new FeedbackSettings();
        settings.Buffer ??= new BufferSettings();
        settings.Limits ??= new LimitSettings();

        var hotkeys = settings.Hotkeys;
        hotkeys.Output = Binding(hotkeys.Output);
        hotkeys.Input = Binding(hotkeys.Input);
        hotkeys.Both = Binding(hotkeys.Both);
        // The buffer hotkey is forced to Toggle mode, whatever the file says.
        hotkeys.Buffer = Binding(hotkeys.Buffer) with { Mode = HotkeyMode.Toggle };

        var devices = settings.Devices;
        devices.Output = string.IsNullOrWhiteSpace(devices.Output) ? null : devices.Output;
        devices.Input = string.IsNullOrWhiteSpace(devices.Input) ? null : devices.Input;
        // Rounded to whole decibels, then clamped, so 30.4 becomes 24 and -3.6 becomes -4.
        // Math.Round rounds halves to even, so 2.5 becomes 2.
        devices.InputGainDb = Math.Clamp(Math.Round(devices.InputGainDb), MinGainDb, MaxGainDb);

        var saving = settings.Saving;
        // A blank folder falls back to the default records folder; any other value only loses
        // surrounding spaces.
        saving.Folder = string.IsNullOrWhiteSpace(saving.Folder) ? AppPaths.DefaultRecordsFolder : saving.Folder.Trim();
        saving.Prefix = FileNamer.SanitizePrefix(saving.Prefix ?? "");
        // Bitrates snap to the nearest allowed value, so a stored 200 becomes 192.
        saving.Mp3Bitrate = Nearest(Mp3Bitrates, saving.Mp3Bitrate);
        saving.AacBitrate = Nearest(AacBitrates, saving.AacBitrate);
        saving.Program = (saving.Program ?? "").Trim();

        var feedback = settings.Feedback;
        feedback.SoundVolume = Math.Clamp(feedback.SoundVolume, 0, 100);

        var buffer = settings.Buffer;
        buffer.Seconds = Math.Clamp(buffer.Seconds, MinBufferSeconds, MaxBufferSeconds);

        // Zero is allowed as the lower bound.
        settings.Limits.MaxMinutes = Math.Clamp(settings.Limits.MaxMinutes, 0, MaxLimitMinutes);
    }

    /// <summary>
    /// A null binding, or a key outside the one-byte range 0 to 255, is replaced by a default
    /// HotkeyBinding.
    /// </summary>
    private static HotkeyBinding Binding(HotkeyBinding binding) =>
        binding is null || binding.Key < 0 || binding.Key > 0xFF ? new HotkeyBinding() : binding;

    /// <summary>
    /// Picks the allowed value at the smallest distance. OrderBy is stable, so ties go to the
    /// earlier entry: Nearest(AacBitrates, 144) gives 128, not 160. An empty array throws.
    /// </summary>
    public static int Nearest(int[] allowed, int value) =>
        allowed.OrderBy(item => Math.Abs(item - value)).First();
}

/// <summary>
/// Supplies an EnumValueConverter for every enum type the serializer meets, constructed by
/// reflection for that concrete enum.
/// </summary>
public sealed class TolerantEnumConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(EnumValueConverter<>).MakeGenericType(typeToConvert))!;
}

public sealed class SettingsStore(string filePath)
{
    /// <summary>
    /// Comments and trailing commas are accepted so that hand-edited files still load; property
    /// names are camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new TolerantEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public string FilePath { get; } = filePath;

    public SettingsLoadResult Load()
    {
        // A missing file yields defaults with the flag set to true and no message.
        if (!File.Exists(FilePath))
            return new SettingsLoadResult(new AppSettings(), true, null);

        string text;
        try
        {
            text = File.ReadAllText(FilePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors reach here. The settings fall back to defaults and the
            // file is left in place.
            Log.Error("Не удалось прочитать настройки.", error);
            return new SettingsLoadResult(new AppSettings(), false, "Файл настроек недоступен, загружены значения по умолчанию: " + error.Message);
        }

        try
        {
            // A file holding just the JSON literal null deserializes to null and is treated like
            // corrupt JSON.
            var settings = JsonSerializer.Deserialize<AppSettings>(text, _json) ?? throw new JsonException("Файл настроек пуст.");
            SettingsNormalizer.Normalize(settings);
            return new SettingsLoadResult(settings, false, null);
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            Log.Error("Файл настроек повреждён.", error);
            var backup = FilePath + ".broken";
            // The corrupt file is moved to a .broken copy, replacing any earlier one; the result's
            // flag reports whether the move succeeded.
            var moved = Quarantine(backup);
            return new SettingsLoadResult(new AppSettings(), moved,
                "Файл настроек повреждён, загружены значения по умолчанию. Копия: " + backup);
        }
    }

    public void Save(AppSettings settings)
    {
        var folder = Path.GetDirectoryName(FilePath) ?? ".";
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous settings file intact.
        var temp = FilePath + ".tmp";
        Directory.CreateDirectory(folder);
        File.WriteAllText(temp, Serialize(settings), System.Text.Encoding.UTF8);
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Deep copy through a JSON round trip; only the properties the serializer writes survive.
    /// </summary>
    public static AppSettings Clone(AppSettings settings) =>
        JsonSerializer.Deserialize<AppSettings>(Serialize(settings), _json) ?? new AppSettings();

    public static string Serialize(AppSettings settings) => JsonSerializer.Serialize(settings, _json);

    private bool Quarantine(string backup)
    {
        try
        {
            File.Move(FilePath, backup, overwrite: true);
            return true;
        }
        catch (Exception error)
        {
            Log.Warn("Не удалось отложить повреждённые настройки: " + error.Message);
            return false;
        }
    }
}
