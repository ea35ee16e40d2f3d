namespace PerfectAudioshots.Settings;

/// <summary>Загруженные настройки, признак первого запуска и предупреждение для пользователя.</summary>
public sealed record SettingsLoadResult(AppSettings Settings, bool IsFirstRun, string? Warning);
