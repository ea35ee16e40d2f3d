namespace PerfectAudioshots.Feedback;

/// <summary>
/// One entry of the tray menu. An Id of zero is drawn as a separator; Bold marks the default item,
/// and Shortcut fills the right-aligned column when it is not empty.
/// </summary>
public sealed record TrayMenuItem(int Id, string Text, string Shortcut = "", bool Enabled = true, bool Bold = false)
{
    public static TrayMenuItem Separator { get; } = new(0, "");
}
