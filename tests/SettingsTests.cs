/*
 * Tests how settings are saved to disk, loaded back, repaired after hand edits, and mapped back
 * from the settings screen, all through a real file in a temporary folder. Each test builds its
 * own SettingsStore on that path and works only through Save, Load and Serialize. Loading returns
 * the settings along with a first-run flag and an optional warning. The settings screen test also
 * checks that ToSettings leaves its source object unchanged.
 */
using PerfectAudioshots.Settings;
using PerfectAudioshots.Types;
using PerfectAudioshots.UI;

namespace PerfectAudioshots.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder. No
    /// settings file exists until a test writes one.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("settings-").FullName;
    private string FilePath => Path.Combine(_folder, "settings.json");

    /// <summary>
    /// The delete is recursive, so it also removes any ".broken" copy that a test leaves behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void MissingFileGivesDefaultsOnFirstRun()
    {
        var loaded = new SettingsStore(FilePath).Load();

        Assert.True(loaded.IsFirstRun);
        Assert.Null(loaded.Warning);
        Assert.Equal(AudioFileFormat.Wav, loaded.Settings.Saving.Format);
        var keys = new[] { HotkeyAction.RecordOutput, HotkeyAction.RecordInput, HotkeyAction.RecordBoth, HotkeyAction.SaveBuffer }
            .Select(loaded.Settings.Hotkeys.Get).ToList();
        Assert.All(keys, key => Assert.True(key.IsAssigned));
        // Counting distinct key and modifier pairs checks that no two default hotkeys collide.
        Assert.Equal(4, keys.Select(key => (key.Key, key.Modifiers)).Distinct().Count());
    }

    [Fact]
    public void SaveThenLoadKeepsEverySection()
    {
        var store = new SettingsStore(FilePath);
        var settings = new AppSettings();
        settings.Hotkeys.Input = new HotkeyBinding { Key = 0x4D, Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift, Mode = HotkeyMode.Hold };
        settings.Devices.Input = "mic-1";
        settings.Devices.InputGainDb = 6;
        settings.Saving.Format = AudioFileFormat.Flac;
        settings.Saving.AfterRecord = AfterRecordAction.OpenFile;
        settings.Feedback.Corner = OsdCorner.BottomLeft;
        settings.Buffer.Enabled = true;
        settings.Buffer.Seconds = 45;
        settings.Limits.MaxMinutes = 90;

        store.Save(settings);
        var loaded = store.Load();

        Assert.False(loaded.IsFirstRun);
        // Comparing the serialized text covers every section at once, including fields this test
        // never set.
        Assert.Equal(SettingsStore.Serialize(settings), SettingsStore.Serialize(loaded.Settings));
        Assert.Equal(HotkeyModifiers.Control | HotkeyModifiers.Shift, loaded.Settings.Hotkeys.Input.Modifiers);
    }

    [Fact]
    public void CorruptFileGivesDefaultsAndIsSetAside()
    {
        // This is truncated JSON, so parsing it has to fail.
        File.WriteAllText(FilePath, "{ \"version\": ");

        var loaded = new SettingsStore(FilePath).Load();

        Assert.NotNull(loaded.Warning);
        Assert.Equal(SettingsStore.Serialize(new AppSettings()), SettingsStore.Serialize(loaded.Settings));
        // After the failed load, the original path no longer exists and the bad text is kept
        // unchanged under a ".broken" suffix.
        Assert.False(File.Exists(FilePath));
        Assert.Equal("{ \"version\": ", File.ReadAllText(FilePath + ".broken"));
    }

    [Fact]
    public void HandEditedValuesComeBackNormalized()
    {
        // Each section holds out-of-range or malformed values. The asserts below expect the
        // following results: version 7 becomes 1, gain 30.4 is clamped to 24, bitrate 200 becomes
        // 192, volume 150 becomes 100, and -5 minutes becomes 0. The unknown format "ogg" and the
        // afterRecord value 42 fall back to Wav and Nothing.
        File.WriteAllText(FilePath, """
            {
              "version": 7,
              "hotkeys": { "buffer": { "key": 65, "modifiers": "control, ALT", "mode": "hold" }, "output": { "key": 999 } },
              "devices": { "output": "  ", "inputGainDb": 30.4 },
              "saving": { "folder": " ", "format": "ogg", "mp3Bitrate": 200, "afterRecord": 42 },
              "feedback": { "soundVolume": 150, "corner": "bottomright" },
              "buffer": { "seconds": 1 },
              "limits": { "maxMinutes": -5 }
            }
            """);

        var settings = new SettingsStore(FilePath).Load().Settings;

        Assert.Equal(1, settings.Version);
        // The modifier text "control, ALT" uses mixed case and still parses into both flags.
        Assert.Equal(new HotkeyBinding { Key = 65, Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Alt }, settings.Hotkeys.Buffer);
        Assert.False(settings.Hotkeys.Output.IsAssigned);
        Assert.Null(settings.Devices.Output);
        Assert.Equal(24, settings.Devices.InputGainDb);
        Assert.Equal(AudioFileFormat.Wav, settings.Saving.Format);
        Assert.Equal(192, settings.Saving.Mp3Bitrate);
        Assert.Equal(AfterRecordAction.Nothing, settings.Saving.AfterRecord);
        Assert.False(string.IsNullOrWhiteSpace(settings.Saving.Folder));
        Assert.Equal(100, settings.Feedback.SoundVolume);
        Assert.Equal(OsdCorner.BottomRight, settings.Feedback.Corner);
        Assert.Equal(SettingsNormalizer.MinBufferSeconds, settings.Buffer.Seconds);
        Assert.Equal(0, settings.Limits.MaxMinutes);
    }

    [Fact]
    public void SettingsScreenMapsDefaultDeviceAndKeepsUnparsableNumbers()
    {
        var source = new AppSettings();
        source.Devices.Output = "speakers";
        source.Limits.MaxMinutes = 30;
        // The initializer overrides fields after construction. "thirty" is text that cannot be
        // parsed as a number, so the source's 30 is expected to survive.
        var model = new SettingsViewModel(source, false, false, [AudioFileFormat.Wav], FilePath)
        {
            OutputDevice = SettingsViewModel.DefaultDevice,
            MaxMinutes = "thirty",
            BufferSeconds = "60"
        };

        var settings = model.ToSettings();

        // Picking DefaultDevice on the screen stores a null device name rather than a name.
        Assert.Null(settings.Devices.Output);
        Assert.Equal(30, settings.Limits.MaxMinutes);
        Assert.Equal(60, settings.Buffer.Seconds);
        // The source object keeps its own device, so ToSettings does not write into the settings
        // it was built from.
        Assert.Equal("speakers", source.Devices.Output);
    }
}
