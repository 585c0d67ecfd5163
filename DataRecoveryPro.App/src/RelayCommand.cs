using System.Windows.Input;

namespace DataRecoveryPro.App;

/// <summary>
/// A command that runs a delegate, enabled while its optional condition holds. The condition is
/// asked again whenever WPF re-queries commands (see
/// <see cref="CommandManager.InvalidateRequerySuggested"/>), so no command raises its own change.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    /// <summary>Runs the command, unless its condition no longer holds.</summary>
    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(parameter);
    }
}
