/*
 * Turns launch arguments into one AppCommand: blank arguments are dropped, the first remaining one
 * names the command, and the second, if any, names the recording mode.
 */
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Core;

/// <summary>
/// Разбор командной строки для сценариев между запусками.
/// </summary>
public static class CommandLine
{
    public const string Usage =
        "Команды: --toggle output|input|both, --start output|input|both, --stop, --save-buffer, --settings, --exit.";

    public static AppCommand Parse(IReadOnlyList<string> args)
    {
        // Without any non-blank arguments this is a normal launch (Run), not an error.
        var items = args.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToArray();
        if (items.Length == 0) return new(AppCommandKind.Run);

        // Leading dashes and slashes are stripped and case is ignored, so "--Toggle", "/toggle"
        // and "toggle" all match. Items after the second are ignored.
        var name = items[0].TrimStart('-', '/').ToLowerInvariant();
        var mode = items.Length > 1 ? ParseMode(items[1]) : null;
        return name switch
        {
            "autostart" => new(AppCommandKind.Autostart),
            "settings" => new(AppCommandKind.ShowSettings),
            "toggle" => WithMode(AppCommandKind.Toggle, mode),
            "start" => WithMode(AppCommandKind.Start, mode),
            "stop" => new(AppCommandKind.Stop),
            "save-buffer" => new(AppCommandKind.SaveBuffer),
            "exit" => new(AppCommandKind.Exit),
            _ => new(AppCommandKind.Invalid),
        };
    }

    public static RecordingMode? ParseMode(string text) => text.Trim().TrimStart('-', '/').ToLowerInvariant() switch
    {
        "output" or "system" or "out" or "card" => RecordingMode.Output,
        "mic" or "input" or "in" or "microphone" => RecordingMode.Input,
        "all" or "both" => RecordingMode.Both,
        _ => null,
    };

    /// <summary>
    /// Toggle and start need a recognised mode. "--toggle mic" gives Toggle with Input, while
    /// "--toggle" alone or "--toggle loud" gives Invalid.
    /// </summary>
    private static AppCommand WithMode(AppCommandKind kind, RecordingMode? mode) =>
        mode is null ? new(AppCommandKind.Invalid) : new(kind, mode);
}
