/*
 * Opens files, folders and programs through the Windows shell, logging any launch failure instead
 * of throwing.
 */
using System.Diagnostics;

namespace PerfectAudioshots.Infrastructure;

public static class ShellActions
{
    public static void ShowInFolder(string path)
    {
        if (!File.Exists(path))
        {
            // A missing file falls back to opening its parent folder, which OpenFolder creates if
            // needed.
            OpenFolder(Path.GetDirectoryName(path) ?? path);
            return;
        }

        // Explorer's /select switch opens the containing folder with the file highlighted; the
        // path is quoted to keep spaces intact.
        Run(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\""));
    }

    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Run(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    public static void OpenFile(string path) => Run(new ProcessStartInfo(path) { UseShellExecute = true });

    public static void OpenWith(string program, string path) =>
        Run(new ProcessStartInfo(program, "\"" + path + "\"") { UseShellExecute = true });

    private static void Run(ProcessStartInfo info)
    {
        try
        {
            // The Process object is disposed at once, without waiting, and the started program
            // keeps running.
            using var _ = Process.Start(info);
        }
        catch (Exception error)
        {
            Log.Error("Не удалось открыть: " + info.FileName + " " + info.Arguments, error);
        }
    }
}
