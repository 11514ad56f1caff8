/*
 * Wraps delegates as a WPF ICommand; with no canExecute delegate the command can always run.
 * CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF asks CanExecute again
 * on its own requery signals and no manual raise is needed.
 */
using System.Windows.Input;

namespace TesQ.UI.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute    = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter; a null canExecute stays
    /// null.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter)    => _execute(parameter);
}
