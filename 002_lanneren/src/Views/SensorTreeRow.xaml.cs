using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace lanneren.Views;

/// <summary>
/// Un rând din arborele de senzori: nodurile cu copii au chevron și bara de accent,
/// senzorii arată valoarea curentă, minimul și maximul.
/// </summary>
public sealed partial class SensorTreeRow : UserControl {

    public static readonly DependencyProperty NodeProperty =
        DependencyProperty.Register(nameof(Node), typeof(HardwareMonitorNode), typeof(SensorTreeRow),
            new PropertyMetadata(null, OnNodeChanged));

    public HardwareMonitorNode Node {
        get => (HardwareMonitorNode)GetValue(NodeProperty);
        set => SetValue(NodeProperty, value);
    }

    public SensorTreeRow() {
        InitializeComponent();
        // Desprindere la demontare, ca abonamentul nodului să nu țină rândul în viață.
        Unloaded += (_, _) => Detach(Node);
        // La remontare (schimbarea filei, reciclarea listei) abonamentul revine, iar rândul preia ce s-a schimbat între timp.
        Loaded += (_, _) => { Detach(Node); Attach(Node); BindNode(); };
    }

    private static void OnNodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is SensorTreeRow row) {
            row.Detach(e.OldValue as HardwareMonitorNode);
            row.Attach(e.NewValue as HardwareMonitorNode);
            row.BindNode();
        }
    }

    private void Attach(HardwareMonitorNode? node) {
        if (node is not null) node.PropertyChanged += Node_PropertyChanged;
    }

    private void Detach(HardwareMonitorNode? node) {
        if (node is not null) node.PropertyChanged -= Node_PropertyChanged;
    }

    private void Node_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Doar proprietățile care se schimbă în timpul vieții rândului îl redesenează.
        switch (e.PropertyName) {
            case nameof(HardwareMonitorNode.IsExpanded)
              or nameof(HardwareMonitorNode.ValueText)
              or nameof(HardwareMonitorNode.MinText)
              or nameof(HardwareMonitorNode.MaxText)
              or nameof(HardwareMonitorNode.ValueForeground)
              or nameof(HardwareMonitorNode.Name):
                BindNode();
                break;
        }
    }

    private void Header_Tapped(object sender, TappedRoutedEventArgs e) {
        if (Node is null || Node.Children.Count == 0) return;
        Node.IsExpanded = !Node.IsExpanded;
        e.Handled = true;
    }

    /// <summary>Copiază starea nodului în elementele rândului.</summary>
    private void BindNode() {
        if (Node is not { } n) return;

        Margin = new Thickness(n.Depth * 14, 0, 0, 0);

        bool hasKids = n.Children.Count > 0;
        Chevron.Text = hasKids ? (n.IsExpanded ? "▾" : "▸") : "";
        AccentBar.Background = n.AccentBrush;
        AccentBar.Visibility = n.ShowAccent ? Visibility.Visible : Visibility.Collapsed;

        RowGlyph.Glyph = n.Glyph;
        RowGlyph.Foreground = n.TitleForeground;
        NameText.Text = n.Name ?? "";
        NameText.Foreground = n.TitleForeground;
        NameText.FontWeight = n.TitleFontWeight;
        BadgeText.Text = n.Badge ?? "";
        BadgePill.Visibility = string.IsNullOrEmpty(n.Badge) ? Visibility.Collapsed : Visibility.Visible;

        ValueText.Text = n.ValueText ?? "";
        ValueText.Foreground = n.ValueForeground;
        ValueText.Visibility = n.IsSensor ? Visibility.Visible : Visibility.Collapsed;
        MinText.Text = n.MinText ?? "-";
        MinText.Visibility = n.IsSensor ? Visibility.Visible : Visibility.Collapsed;
        MaxText.Text = n.MaxText ?? "-";
        MaxText.Visibility = n.IsSensor ? Visibility.Visible : Visibility.Collapsed;

        // Când senzorul are insignă, valoarea se întinde pe trei coloane,
        // iar minimul și maximul se ascund.
        bool hasMediaBadge = n.IsSensor && !string.IsNullOrEmpty(n.Badge);
        Grid.SetColumnSpan(ValueText, hasMediaBadge ? 3 : 1);
        if (hasMediaBadge) {
            MinText.Visibility = Visibility.Collapsed;
            MaxText.Visibility = Visibility.Collapsed;
        }
    }
}
