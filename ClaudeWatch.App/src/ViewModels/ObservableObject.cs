/*
 * The change-notification base of the view models: Set stores a new value and raises
 * PropertyChanged for it; Raise announces a derived property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClaudeWatch.App.ViewModels;

/// <summary>プロパティ変更通知の基底。</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
