using System.ComponentModel;

namespace PriroVel.Report.App.ViewModels;

/// <summary>Raises PropertyChanged for the bindings of a view model.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores the value and raises PropertyChanged; false when it was already equal.</summary>
    protected bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
