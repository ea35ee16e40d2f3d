namespace PerfectAudioshots.Types;

/// <summary>One request from the visible application instance to the tray instance.</summary>
/// <param name="Kind">The kind of request.</param>
/// <param name="Mode">The requested mode for mode and toggle requests.</param>
public sealed record AppCommand(AppCommandKind Kind, RecordingMode? Mode = null);
