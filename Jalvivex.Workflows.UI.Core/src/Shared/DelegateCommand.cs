using System.Windows.Input;

namespace Jalvivex.Workflows.UI.Core.Shared;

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
