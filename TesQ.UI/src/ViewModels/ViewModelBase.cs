/*
 * Base for view models, providing property change notification plus a simple event for passing
 * error messages to the UI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TesQ.UI.ViewModels;

/// <summary>
/// Base class for all ViewModels. Implements INotifyPropertyChanged.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // UI 경고 이벤트
    public event Action<string>? ErrorOccurred;

    protected void NotifyError(string message) => ErrorOccurred?.Invoke(message);

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent properties only on a real
    /// change; equality uses the default comparer for T.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
