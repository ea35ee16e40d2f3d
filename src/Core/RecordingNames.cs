using System.Text;
using PerfectAudioshots.Infrastructure;

namespace PerfectAudioshots.Core;

/// <summary>
/// Человеко-читаемые имена записей: переименование файлов записи по названию,
/// которое задал пользователь.
/// </summary>
/// <remarks>
/// Общий префикс имён файлов записи заменяется очищенным названием. Остаток имени
/// каждого файла сохраняется, например <c>_System.wav</c>.
/// </remarks>
public static class RecordingNames
{
    private static readonly char[] _invalid = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Верхняя граница длины названия в символах. Она выбрана как компромисс с пределом
    /// пути Windows <c>MAX_PATH</c>. Более длинное название обрезается.
    /// </summary>
    private const int MaxTitleLength = 120;

    /// <summary>Дальше номера позиций не подбираются — при таком числе записей одинакового названия имя не налепит ничего полезного.</summary>
    private const int MaxNumber = 1000;

    /// <summary>
    /// Общее имя записи — общий префикс имён её файлов без расширений. Если файлов
    /// несколько, с конца префикса срезаются «_», пробел и «-».
    /// </summary>
    public static string CommonName(IReadOnlyList<string> files)
    {
        var stems = files.Select(file => Path.GetFileNameWithoutExtension(file) ?? "").ToArray();
        // No files yields an empty common name.
        if (stems.Length == 0) return "";

        var prefix = stems.Skip(1).Aggregate(stems[0], CommonPrefix);
        // With "Rec_Mic" and "Rec_System" the prefix is "Rec_", trimmed to "Rec". A single file
        // keeps its whole stem as the name.
        return stems.Length > 1 ? prefix.TrimEnd('_', ' ', '-') : prefix;
    }

    /// <summary>
    /// Название, очищенное для имени файла. Недопустимые символы выкидываются, пробелы
    /// по краям и хвостовые точки убираются, длина ограничивается
    /// <see cref="MaxTitleLength"/>. Пустой результат означает, что в названии нет
    /// ничего, из чего можно назвать файл.
    /// </summary>
    public static string CleanTitle(string title)
    {
        var cleaned = new StringBuilder();
        foreach (var c in title)
            if (!_invalid.Contains(c))
                cleaned.Append(c);
        // Trailing dots and spaces are removed after the outer trim so that a title ending in ".
        // ." loses all of them.
        var result = cleaned.ToString().Trim().TrimEnd('.', ' ');
        return result.Length > MaxTitleLength
            ? result[..MaxTitleLength].TrimEnd()
            : result;
    }

    /// <summary>
    /// Переименовывает файлы записи. Общий префикс заменяется названием, собственный
    /// остаток имени каждого файла сохраняется. Если имя занято, к названию добавляется
    /// номер. Возвращает новые имена в том же порядке. Повтор того же названия оставляет
    /// имена как есть.
    /// </summary>
    public static IReadOnlyList<string> Rename(IReadOnlyList<string> files, string title)
    {
        var stem = CleanTitle(title);
        var common = CommonName(files);
        if (stem.Length == 0)
            throw new ArgumentException("В названии нет допустимых символов.", nameof(title));
        // Renaming to the current name returns the same list without touching any files.
        if (stem == common)
            return files;

        // На название уже могут быть другие записи с готовыми файлами — в их имена
        // переименование тихо не встаёт.
        for (var number = 1; number < MaxNumber; number++)
        {
            // Number 1 is the bare title, so the first numbered name is "Title (2)".
            var candidate = number == 1 ? stem : $"{stem} ({number})";
            // The recording already holds this numbered name, so its names stay as they are.
            if (candidate == common)
                return files;
            var targets = files.Select(file => Target(file, common, candidate)).ToArray();
            // Existing targets are skipped up front. A collision that appears only during the move
            // makes TryMove roll back, and the next number is tried.
            if (targets.Any(File.Exists) || !TryMove(files, targets)) continue;
            return targets;
        }
        throw new IOException($"Не удалось подобрать свободное имя для «{stem}».");
    }

    private static string Target(string file, string common, string stem)
    {
        var directory = Path.GetDirectoryName(file) ?? ".";
        var name = Path.GetFileNameWithoutExtension(file) ?? "";
        // Если имя не начинается с общего префикса, от него остаётся только новое название.
        var tail = name.StartsWith(common, StringComparison.Ordinal) ? name[common.Length..] : "";
        return Path.Combine(directory, stem + tail + Path.GetExtension(file));
    }

    /// <summary>
    /// Перемещает файлы. Если целевой файл уже существует, перемещённые файлы
    /// возвращаются назад, и метод возвращает <c>false</c>.
    /// </summary>
    /// <remarks>Прочие ошибки пробрасываются после отката.</remarks>
    private static bool TryMove(IReadOnlyList<string> files, string[] targets)
    {
        var moved = new List<int>();
        for (var i = 0; i < files.Count; i++)
        {
            try
            {
                File.Move(files[i], targets[i]);
                moved.Add(i);
            }
            catch (IOException) when (File.Exists(targets[i]))
            {
                Undo(files, targets, moved);
                return false;
            }
            catch
            {
                Undo(files, targets, moved);
                throw;
            }
        }
        return true;
    }

    /// <summary>
    /// Возвращает перемещённые файлы к прежним именам. Неудачи только записываются в
    /// журнал.
    /// </summary>
    private static void Undo(IReadOnlyList<string> files, string[] targets, List<int> moved)
    {
        // Only the indices moved in this attempt are reverted. A failed revert is logged and does
        // not stop the others.
        foreach (var i in moved)
        {
            try { File.Move(targets[i], files[i]); }
            catch (Exception ex) { Log.Warn($"Не удалось вернуть прежнее имя файла {targets[i]}: {ex.Message}"); }
        }
    }

    private static string CommonPrefix(string first, string second)
    {
        int length = 0;
        while (length < first.Length && length < second.Length && first[length] == second[length])
            length++;
        // Comparison is ordinal per char, so case differences end the prefix.
        return first[..length];
    }
}
