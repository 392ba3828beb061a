namespace lanneren.Engine.Windows;

/// <summary>What the user chose in the window shown when startup finds the network blocked.</summary>
public enum StartupNetworkBlockedChoice
{
    Exit,
    Retry,
    SendReport
}
