// Plain stand-in for the Nodify node-editor package (not served here), written from what 011 and
// 002 call: only those types and members, so the project's own code compiles unchanged. This file
// holds the commands the view models expose.
using System.Windows.Input;

namespace Nodify;

/// <summary>A command whose CanExecute the view model re-evaluates on demand.</summary>
public interface INodifyCommand : ICommand
{
    void RaiseCanExecuteChanged();
}

public class DelegateCommand(Action execute, Func<bool> canExecute = null) : INodifyCommand
{
    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object parameter) => execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command with a typed parameter; a parameter of another type counts as default(T).</summary>
public class DelegateCommand<T>(Action<T> execute, Func<T, bool> canExecute = null) : INodifyCommand
{
    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter) => canExecute?.Invoke(parameter is T value ? value : default) ?? true;

    public void Execute(object parameter) => execute(parameter is T value ? value : default);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
