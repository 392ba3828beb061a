using Microsoft.UI.Xaml;

namespace lanneren.Engine.Windows
{
    // The sized form callers use: a width/height above 0 replaces the default 420 x 240; with an
    // owner window the message opens over it, otherwise centred on the screen.
    public sealed partial class OptimizeMessageWindow
    {
        public OptimizeMessageWindow(string message, string? title, string? buttonLabel, int width, int height, Window? owner = null)
            : this(message, title, buttonLabel)
        {
            if (width > 0 && height > 0) SetSize(width, height);
            if (owner != null) AttachOwner(owner);
            else CenterOnScreen();
        }
    }
}
