/*
 * Adapts an action delegate and an optional predicate to WPF's ICommand for binding; without a
 * predicate the command can always execute.
 */
using System;
using System.Windows.Input;

namespace JALVOTRO.Blinker.PC.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public event EventHandler? CanExecuteChanged
    {
        // Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its own
        // input cycle.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
