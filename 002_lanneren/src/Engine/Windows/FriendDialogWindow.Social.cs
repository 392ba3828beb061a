using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows;

// The friends page's form of a dialog button: a plain action, and whether the window stays open after it.
public sealed partial class FriendDialogWindow
{
    public Button AddButton(string id, string text, Look look, string? glyph, Func<Task> onClick, bool keepOpen) =>
        AddButton(id, text, look, glyph, async () => { await onClick(); return !keepOpen; });
}
