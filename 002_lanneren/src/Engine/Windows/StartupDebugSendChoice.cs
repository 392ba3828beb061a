namespace lanneren.Engine.Windows;

/// <summary>What the user chose in the startup debug send window.</summary>
public enum StartupDebugSendChoice
{
    Cancelled,
    CloseWithoutSend,
    DontSend,
    Send
}
