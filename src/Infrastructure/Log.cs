/*
 * Appends timestamped lines to one UTF-8 file per day in a folder set by Init, serializing writers
 * with a lock and swallowing every file error. Until Init succeeds, all messages are dropped.
 */
using System.Text;

namespace PerfectAudioshots.Infrastructure;

public static class Log
{
    private static readonly object _sync = new();
    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static readonly Encoding _encoding = new UTF8Encoding(false);
    private const int KeepDays = 14;
    private static string? _folder;

    public static string? Folder => _folder;

    public static void Init(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Log files whose last write is more than 14 days before startup are deleted, matched
            // by last write time rather than by file name.
            var limit = DateTime.Now.AddDays(-KeepDays);
            foreach (var file in Directory.GetFiles(folder, "*.log"))
                if (File.GetLastWriteTime(file) < limit)
                    File.Delete(file);
            // Assigned only after the cleanup succeeds, so a failure anywhere above leaves logging
            // switched off.
            _folder = folder;
        }
        catch (Exception)
        {
            // Writing logs must never break the application.
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? error = null) =>
        Write("ERROR", error is null ? message : $"{message} {error}");

    private static void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        // Read once into a local so that the null check and the path both use the same value.
        var folder = _folder;
        if (folder is null)
            return;

        lock (_sync)
        {
            try
            {
                // The file name takes its date from the same timestamp as the line, so a line
                // written just after midnight goes to the new day's file.
                File.AppendAllText(Path.Combine(folder, $"{now:yyyy-MM-dd}.log"), line + Environment.NewLine, _encoding);
            }
            catch (Exception)
            {
                // The log file is a best effort diagnostics channel.
            }
        }
    }
}
