using PerfectAudioshots.Settings;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Feedback;

/// <summary>
/// Shows the notices of the app in the on-screen overlay. The feedback settings are read at each
/// call, so a saved change applies to the next notice.
/// </summary>
public sealed class Notifier(Func<FeedbackSettings> feedback)
{
    OsdWindow? _osd;

    OsdWindow Osd => _osd ??= new OsdWindow();

    public void Info(string title, string text)
    {
        var settings = feedback();
        if (settings.Overlay)
            Osd.ShowMessage(title, text, error: false, settings.Corner);
    }

    /// <summary>Shown whatever the overlay setting says: it is the only report the user gets.</summary>
    public void Error(string message) => Osd.ShowMessage("Ошибка", message, error: true, feedback().Corner);

    public void RecordingStarted(string title, string detail)
    {
        var settings = feedback();
        if (settings.Overlay)
            Osd.ShowRecording(title, detail, settings.Corner);
    }

    /// <summary>Called every 200 ms while recording; updates the panel if it is shown.</summary>
    public void RecordingProgress(TimeSpan elapsed, float level)
    {
        if (_osd is { IsRecordingShown: true } osd)
            osd.UpdateRecording(elapsed, level);
    }

    /// <summary>Hides the recording panel even if the overlay was switched off meanwhile.</summary>
    public void RecordingStopped() => _osd?.HideRecording();

    /// <summary>The saved file name, or the file count, and the warning of the result.</summary>
    public void Saved(RecordingResult result, string title)
    {
        var settings = feedback();
        if (!settings.SavedNotice)
            return;

        var files = result.Files.Count == 1 ? Path.GetFileName(result.Files[0]) : $"Файлов: {result.Files.Count}";
        var text = string.IsNullOrEmpty(result.Warning) ? files : $"{files}{Environment.NewLine}{result.Warning}";
        Osd.ShowMessage(title, text, error: false, settings.Corner);
    }
}
