/*
 * Builds recording file names from a prefix and a timestamp, then claims free names by creating
 * empty placeholder files with CreateNew. Reserve works in the target folder and moves to the
 * fallback folder if the target fails. ReserveGroup picks a single number shared by every track,
 * so the tracks of one recording keep matching names. ReserveSibling reuses the same search for a
 * single file next to an existing one.
 */
using System.Globalization;
using System.IO;
using System.Text;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Core;

/// <summary>
/// Имена файлов: префикс, дата и время, а для нескольких дорожек общий суффикс.
/// </summary>
public static class FileNamer
{
    /// <summary>
    /// Invariant culture with hyphens and an underscore, so the stamp has no colons, which Windows
    /// forbids in file names.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd_HH-mm-ss";
    private const int MaxPrefixLength = 60;
    /// <summary>
    /// Numbers 1 through 9999 are tried before ReserveGroup gives up with an IOException.
    /// </summary>
    private const int MaxNumber = 10_000;
    private static readonly char[] _invalid = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Часть имени без суффикса и расширения: «NoDiff_2026-07-14_18-30-05» или «2026-07-14_18-30-05».
    /// </summary>
    public static string Stem(string prefix, DateTime time)
    {
        var stamp = time.ToString(StampFormat, CultureInfo.InvariantCulture);
        // An empty prefix gives the stamp alone, with no leading underscore.
        return prefix.Length == 0 ? stamp : prefix + "_" + stamp;
    }

    public static string Name(string prefix, DateTime time, string suffix, string extension) =>
        Stem(prefix, time) + suffix + extension;

    /// <summary>
    /// Занимает имена в папке, а если она недоступна — в запасной папке с предупреждением.
    /// </summary>
    public static FileReservation Reserve(string folder, string fallback, string stem,
        IReadOnlyList<string> suffixes, IReadOnlyList<string> extensions)
    {
        try
        {
            Directory.CreateDirectory(folder);
            return new(ReserveGroup(folder, stem, suffixes, extensions), folder, null);
        }
        catch (Exception exception) when (IsFolderProblem(exception) && !SameFolder(folder, fallback))
        {
            // The filter only takes folder-type errors, and only when the fallback is a different
            // folder. Otherwise the error propagates. The IOException from running out of numbers
            // also matches the filter. An error in the fallback folder is not caught.
            var warning = $"Папка «{folder}» недоступна, запись сохранена в «{fallback}».";
            Log.Warn($"{warning} {exception.Message}");
            Directory.CreateDirectory(fallback);
            return new(ReserveGroup(fallback, stem, suffixes, extensions), fallback, warning);
        }
    }

    /// <summary>
    /// Занимает все дорожки группы одним согласованным номером, создавая пустые файлы с первым расширением.
    /// </summary>
    public static IReadOnlyList<string> ReserveGroup(string folder, string stem,
        IReadOnlyList<string> suffixes, IReadOnlyList<string> extensions)
    {
        for (var number = 1; number < MaxNumber; number++)
        {
            // Number 1 uses the bare stem, and later numbers append "_2", "_3" and so on. With
            // stem "Rec" and suffixes "_out" and "_mic", the first try is Rec_out and Rec_mic, and
            // the next is Rec_2_out and Rec_2_mic.
            var numbered = number == 1 ? stem : stem + "_" + number;
            var names = suffixes.Select(suffix => Path.Combine(folder, numbered + suffix)).ToArray();
            // A number is skipped if any track exists with any of the extensions. This keeps a
            // converted file from clashing with a later recording.
            if (names.Any(name => extensions.Any(extension => File.Exists(name + extension)))) continue;

            // Only the first extension gets a placeholder. A null result means a file appeared
            // between the check and the creation, so the loop moves on to the next number.
            var created = TryCreate(names.Select(name => name + extensions[0]).ToArray());
            if (created is not null) return created;
        }
        throw new IOException("Не удалось подобрать свободное имя файла для «" + stem + "».");
    }

    /// <summary>
    /// Следующее свободное имя рядом с файлом.
    /// </summary>
    public static string ReserveSibling(string path, string extension)
    {
        var folder = Path.GetDirectoryName(path) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(path);
        // For "dir/Rec.wav" and ".mp3", it returns "dir/Rec.mp3" or, if that is taken,
        // "dir/Rec_2.mp3", and leaves the new empty file in place.
        return ReserveGroup(folder, stem, [""], [extension])[0];
    }

    /// <summary>
    /// Проверяет, что в папку можно писать: рекордер должен сообщить об этом до записи.
    /// </summary>
    public static void EnsureWritable(string folder)
    {
        Directory.CreateDirectory(folder);
        // The random name keeps the probe from clashing with real files. DeleteOnClose removes it
        // when the stream is disposed at the end of the method, and any lack of write access
        // surfaces as an exception.
        var probe = Path.Combine(folder, ".audioshots-" + Guid.NewGuid().ToString("N") + ".tmp");
        using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Убирает из префикса символы, недопустимые в имени файла, и конечные точки,
    /// а затем обрезает его до MaxPrefixLength символов.
    /// </summary>
    public static string SanitizePrefix(string prefix)
    {
        var clean = new StringBuilder();
        foreach (var character in prefix.Trim()) if (!_invalid.Contains(character)) clean.Append(character);
        // For " Take:1. " the result is "Take1": trimmed, the colon removed, then the trailing dot
        // dropped.
        var text = clean.ToString().Trim().TrimEnd('.');
        return text.Length <= MaxPrefixLength ? text : text[..MaxPrefixLength];
    }

    private static List<string>? TryCreate(IReadOnlyList<string> paths)
    {
        var created = new List<string>();
        foreach (var path in paths)
        {
            // CreateNew fails if the file already exists. On that IOException the files already
            // created in this group are deleted and null is returned so the caller tries another
            // number. Any other error also deletes them and is rethrown.
            try
            {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                created.Add(path);
            }
            catch (IOException) when (File.Exists(path)) { DeleteAll(created); return null; }
            catch { DeleteAll(created); throw; }
        }
        return created;
    }

    private static void DeleteAll(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // A failed delete is only logged, so the other placeholders are still removed.
            try { File.Delete(path); }
            catch (Exception exception) { Log.Warn("Не удалось удалить пустой файл " + path + ": " + exception.Message); }
        }
    }

    /// <summary>
    /// These exception types are the ones treated as an unusable folder, which triggers the
    /// fallback.
    /// </summary>
    private static bool IsFolderProblem(Exception error) =>
        error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException;

    private static bool SameFolder(string first, string second)
    {
        try
        {
            // Full paths without a trailing separator are compared case-insensitively. A path that
            // cannot be resolved counts as different.
            var one = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar);
            var other = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(one, other, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
