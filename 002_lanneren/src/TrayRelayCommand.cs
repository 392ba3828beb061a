using System.Windows.Input;

namespace lanneren;

/// <summary>ICommand for the tray icon's click commands: runs the given action.</summary>
public sealed class TrayRelayCommand : ICommand
{
    private readonly Action _execute;

    public TrayRelayCommand(Action execute) => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public event EventHandler CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _execute();
}
