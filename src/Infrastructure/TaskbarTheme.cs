/*
 * Reports whether the taskbar uses the light theme by reading SystemUsesLightTheme from the
 * current user's Personalize key. A missing key, a missing or non-integer value, or a read error
 * all count as dark.
 */
using Microsoft.Win32;

namespace PerfectAudioshots.Infrastructure;

public static class TaskbarTheme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static bool IsLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("SystemUsesLightTheme") is int value && value == 1;
        }
        catch (Exception error)
        {
            Log.Warn("Не удалось прочитать тему панели задач: " + error.Message);
            return false;
        }
    }
}
