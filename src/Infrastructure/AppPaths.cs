/*
 * Resolves where the program keeps its files. Settings and logs go next to the executable when a
 * portable.txt marker file sits there, and otherwise go to a per-user folder under Application
 * Data.
 */
namespace PerfectAudioshots.Infrastructure;

public static class AppPaths
{
    private const string FolderName = "Perfect Audioshots";
    private const string PortableMarker = "portable.txt";

    /// <summary>
    /// Environment.ProcessPath can be null; in that case an executable name in the base directory
    /// is assumed.
    /// </summary>
    public static string ExePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PerfectAudioshots.exe");

    public static string ExeFolder => AppContext.BaseDirectory;

    public static bool IsPortable => File.Exists(Path.Combine(ExeFolder, PortableMarker));

    public static string DataFolder =>
        IsPortable
            ? ExeFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);

    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");

    public static string LogFolder => Path.Combine(DataFolder, "logs");

    public static string DefaultRecordsFolder
    {
        get
        {
            var music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            // If the Music folder path is empty, the user profile is used instead, so records then
            // go to an Audioshots folder under the profile.
            if (music.Length == 0)
                music = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(music, "Audioshots");
        }
    }
}
