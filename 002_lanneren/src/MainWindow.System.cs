namespace lanneren;

public sealed partial class MainWindow
{
    /// <summary>Puts the window aside while a modal file dialog is open.</summary>
    public void HideForDialog() => AppWindow?.Hide();

    /// <summary>Brings the window back after the dialog.</summary>
    public void ShowAfterDialog()
    {
        AppWindow?.Show();
        Activate();
    }
}
