namespace lanneren.Services;

/// <summary>True while a tray menu row is being dragged to a new place; rows keep their background meanwhile.</summary>
internal static class TrayMenuDragGate
{
    public static volatile bool Active;
}
