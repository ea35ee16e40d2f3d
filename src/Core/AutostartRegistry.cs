using Microsoft.Win32;
using PerfectAudioshots.Infrastructure;

namespace PerfectAudioshots.Core;

/// <summary>
/// The program's value in the user's Run key; the command starts it quietly with --autostart.
/// </summary>
public sealed class AutostartRegistry(string runKey, string approvedKey)
{
    private const string ValueName = "Perfect Audioshots";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(runKey);
        return key?.GetValue(ValueName) is string;
    }

    public void Enable(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(runKey);
        key.SetValue(ValueName, Command(exePath));
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(runKey, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// True when the user switched the entry off (in Task Manager or the Settings app): Windows then
    /// keeps a binary value under StartupApproved\Run whose first byte is odd.
    /// </summary>
    public bool IsBlocked()
    {
        using var key = Registry.CurrentUser.OpenSubKey(approvedKey);
        return key?.GetValue(ValueName) is byte[] { Length: > 0 } data && (data[0] & 1) == 1;
    }

    /// <summary>
    /// Points an enabled entry at this exe again after the program was moved.
    /// </summary>
    public void Refresh(string exePath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(runKey, writable: true);
        var command = Command(exePath);
        if (key?.GetValue(ValueName) is not string value || string.Equals(value, command, StringComparison.OrdinalIgnoreCase))
            return;
        key.SetValue(ValueName, command);
        Log.Info($"Автозагрузка перенаправлена на {exePath}.");
    }

    private static string Command(string exePath) => $"\"{exePath}\" --autostart";
}
