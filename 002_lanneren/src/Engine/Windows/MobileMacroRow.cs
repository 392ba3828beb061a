namespace lanneren.Engine.Windows;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using lanneren.Models;

/// <summary>
/// Actions-tab flatten row model. <see cref="Depth"/> is the group
/// nesting level; indentation + left rail come from <see cref="Depth"/>
/// alone (DepthMargin/ChildRailVisibility below).
/// Placeholder rows (<see cref="IsPlaceholder"/> / <see cref="Slot"/>)
/// carry the committed between-child insert target;
/// <see cref="DropHint"/> is the live hover indicator.
/// </summary>
public sealed class MobileMacroRow : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string KindLabel { get; set; } = string.Empty;
    public string ExtraInfo { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
    public bool IsGroup { get; set; }
    public string GroupId { get; set; } = string.Empty;
    public int Depth { get; set; }
    /// <summary>
    /// Any slot other than Item makes the row a placeholder. These flags derive from Slot and raise
    /// no change notification, like the other plain properties, so Slot must be set before the row
    /// is bound.
    /// </summary>
    public bool IsPlaceholder => Slot != MacroFlatSlot.Item;
    public bool IsAddToGroup => Slot == MacroFlatSlot.AddToGroup;
    public bool IsAfterGroup => Slot == MacroFlatSlot.AfterGroup;
    public string PlaceholderLabel { get; set; } = string.Empty;
    public MacroFlatSlot Slot { get; set; }
    public bool RunAsAdmin { get; set; }

    /// <summary>
    /// Indent is 20 per nesting level, so Depth 2 gives a left margin of 40 and top-level rows get
    /// 0.
    /// </summary>
    public Thickness DepthMargin => new(Depth * 20, 0, 0, 0);
    public Visibility ChildRailVisibility => Depth > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Whitespace-only extra info counts as empty and hides the line.
    /// </summary>
    public Visibility ExtraInfoVisibility => string.IsNullOrWhiteSpace(ExtraInfo) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AdminVisibility => RunAsAdmin ? Visibility.Visible : Visibility.Collapsed;

    // What the window's row templates bind: a 30px row, the Depth indent, the square glyph where the row has no
    // icon (groups), the kind tag where there is a label, the row menu on real rows only.
    public double Height => 30;
    public double IndentWidth => Depth * 20;
    public Visibility NameNormalVisibility => string.IsNullOrEmpty(IconPath) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TagVisibility => string.IsNullOrEmpty(KindLabel) ? Visibility.Collapsed : Visibility.Visible;
    public bool ShowButtons => !IsPlaceholder;
    public Brush TextBrush => Res("TextFillColorPrimaryBrush");
    public Brush SubTextBrush => Res("TextFillColorSecondaryBrush");
    public Brush TagBrush => Res("ControlFillColorSecondaryBrush");
    public Brush TagBorderBrush => Res("ControlStrokeColorDefaultBrush");
    public Brush TagTextBrush => Res("TextFillColorSecondaryBrush");

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private DropPosition _dropHint;
    public DropPosition DropHint
    {
        get => _dropHint;
        set
        {
            // Skipping equal values keeps repeated hover updates over the same spot from raising
            // four change events each time.
            if (_dropHint == value) return;
            _dropHint = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropHint)));
            // Also raise the computed flags that depend on DropHint.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDropAbove)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDropBelow)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDropIn)));
        }
    }
    public bool ShowDropAbove => DropHint == DropPosition.Above;
    public bool ShowDropBelow => DropHint == DropPosition.Below;
    public bool ShowDropIn => DropHint == DropPosition.In;

    public event PropertyChangedEventHandler? PropertyChanged;
}
