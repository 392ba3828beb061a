namespace lanneren.Core.Compat
{
    /// <summary>
    /// The side of a DockPanel a child is docked to (WPF's System.Windows.Controls.Dock).
    /// </summary>
    public enum Dock
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
