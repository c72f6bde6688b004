/*
 * Base for view models that announce property changes, moving the event onto the WPF dispatcher
 * when it is raised from another thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace Ixletec.App;

/// <summary>Announces property changes, on the UI thread when they are made elsewhere.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false and raise nothing, so callers can fire follow-up events only
        // on real changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
    {
        // With no running application there is no dispatcher, so listeners are called on the
        // current thread.
        var ui = Application.Current?.Dispatcher;
        if (ui == null || ui.CheckAccess()) PropertyChanged?.Invoke(this, new(name));
        else ui.BeginInvoke(() => PropertyChanged?.Invoke(this, new(name)));
    }

    protected static void OnUi(Action action)
    {
        var ui = Application.Current?.Dispatcher;
        if (ui == null || ui.CheckAccess()) action();
        else ui.BeginInvoke(action);
    }
}
