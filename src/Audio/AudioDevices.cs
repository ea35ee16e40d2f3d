using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Перечисление звуковых устройств и уведомления об их смене. Уведомления приходят на
/// чужих потоках, поэтому события поднимаются отдельной задачей. Устройство по умолчанию
/// для вывода берётся с ролью Multimedia, для ввода — с ролью Console.
/// </summary>
public sealed class AudioDevices : IDisposable
{
    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDeviceNotificationClient _notifications;

    private AudioDevices()
    {
        _enumerator = new MMDeviceEnumerator();
        _notifications = _enumerator.CreateNotificationClient(false);
        _notifications.DefaultDeviceChanged += OnDefaultChanged;
        // Add, remove and state changes all collapse into one ListChanged with no details; the
        // handler re-reads the list.
        _notifications.DeviceAdded += (_, _) => RaiseListChanged();
        _notifications.DeviceRemoved += (_, _) => RaiseListChanged();
        _notifications.DeviceStateChanged += (_, _) => RaiseListChanged();
    }

    /// <summary>Сменилось устройство по умолчанию для нужной роли.</summary>
    public event Action<CaptureKind, string?>? DefaultChanged;

    /// <summary>Список устройств изменился.</summary>
    public event Action? ListChanged;

    public static Task<AudioDevices> CreateAsync()
    {
        // Создание перечислителя может надолго блокироваться службой Windows Audio,
        // поэтому оно уходит в фоновую задачу.
        return Task.Run(() => new AudioDevices());
    }

    public static DataFlow FlowOf(CaptureKind kind) => kind == CaptureKind.Output
        ? DataFlow.Render : DataFlow.Capture;

    public static Role RoleOf(CaptureKind kind) => kind == CaptureKind.Output
        ? Role.Multimedia : Role.Console;

    public IReadOnlyList<DeviceInfo> List(CaptureKind kind)
    {
        var result = new List<DeviceInfo>();
        try
        {
            // Only active endpoints are listed. Each device COM object is released after its ID
            // and name are read.
            using var devices = _enumerator.EnumerateAudioEndPoints(FlowOf(kind), DeviceState.Active);
            foreach (var device in devices)
                using (device)
                    result.Add(new DeviceInfo(device.ID, NameOf(device)));
        }
        catch (Exception exception)
        {
            Log.Error("Не удалось получить список устройств.", exception);
        }
        return result;
    }

    public string? DefaultName(CaptureKind kind)
    {
        try
        {
            if (!_enumerator.TryGetDefaultAudioEndpoint(FlowOf(kind), RoleOf(kind), out var device))
                return null;
            using (device)
                return NameOf(device);
        }
        catch (Exception exception)
        {
            Log.Warn("Не удалось получить устройство по умолчанию: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Открывает выбранное устройство или устройство по умолчанию, если оно не задано.
    /// Освобождает открытое устройство вызывающий.
    /// </summary>
    public MMDevice Open(CaptureKind kind, string? id)
    {
        if (id is null)
        {
            // With no ID chosen, the default endpoint for the kind's role is used; if there is
            // none, a message for that kind is thrown.
            if (_enumerator.TryGetDefaultAudioEndpoint(FlowOf(kind), RoleOf(kind), out var fallback))
                return fallback;
            throw new AudioDeviceException(kind == CaptureKind.Output
                ? "Нет устройства вывода звука." : "Микрофон не найден.");
        }
        MMDevice device;
        try
        {
            device = _enumerator.GetDevice(id);
        }
        catch (Exception exception)
        {
            throw new AudioDeviceException("Выбранное устройство не найдено. Проверьте настройки.", exception);
        }
        // A device found by ID may be disabled or unplugged, so only an active one is returned.
        if (device.State == DeviceState.Active)
            return device;
        // Неактивное устройство называется в сообщении и отпускается.
        var name = NameOf(device);
        device.Dispose();
        throw new AudioDeviceException($"Устройство «{name}» отключено.");
    }

    public static string NameOf(MMDevice device)
    {
        try
        {
            // Reading the name can throw for a device that is going away, so a generic name is
            // used instead.
            return device.FriendlyName;
        }
        catch (Exception)
        {
            return "Звуковое устройство";
        }
    }

    public void Dispose()
    {
        _notifications.Dispose();
        _enumerator.Dispose();
    }

    /// <summary>
    /// Уведомления приходят на чужих потоках, поэтому событие поднимается отдельной задачей.
    /// </summary>
    private void OnDefaultChanged(object? sender, DefaultDeviceChangedEventArgs e)
    {
        var kind = e.Flow == DataFlow.Render ? CaptureKind.Output : CaptureKind.Input;
        // Notifications arrive for every role; only the role this class uses for that flow is
        // passed on.
        if (e.Role != RoleOf(kind))
            return;
        var id = e.DeviceId;
        Task.Run(() => DefaultChanged?.Invoke(kind, id));
        // A default change also changes what the list shows as default, so the list event is
        // raised too.
        RaiseListChanged();
    }

    private void RaiseListChanged()
    {
        Task.Run(() => ListChanged?.Invoke());
    }
}
