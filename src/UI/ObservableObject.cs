using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PerfectAudioshots.UI;

/// <summary>
/// Base for bindable objects. SetField stores a value and raises PropertyChanged with the calling
/// property's name only when default equality sees a change, returning whether it did.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string? name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
