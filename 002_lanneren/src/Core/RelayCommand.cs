/*
 * Adapts typed delegates to ICommand by casting the object parameter to T; CanExecuteChanged fires
 * only when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace lanneren.Core;

/// <summary>
/// Typed ICommand.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Predicate<T>? _canExecute;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate supplied, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter)
        => _canExecute?.Invoke((T)parameter!) ?? true;

    public void Execute(object? parameter)
        => _execute((T)parameter!);

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
