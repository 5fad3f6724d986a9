using System;
using System.Windows.Input;

namespace FidoKeyManager.Components;

/// <summary>
/// A command that runs a delegate. CanExecuteChanged follows CommandManager.RequerySuggested, and
/// NotifyCanExecuteChanged asks the bound controls to read CanExecute again at once.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Predicate<T>? _canExecute;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute == null || _canExecute((T)parameter!);

    public void Execute(object? parameter) => _execute((T)parameter!);

    public void NotifyCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
