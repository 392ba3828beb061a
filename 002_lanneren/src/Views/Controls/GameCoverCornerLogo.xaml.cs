/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views.Controls;

public sealed partial class GameCoverCornerLogo : UserControl
{
    public GameCoverCornerLogo()
    {
        InitializeComponent();
    }
}
