using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

/// <summary>
/// The app's ContentDialog; <see cref="ProAccessDialog"/> marks the variant that points the user at a
/// PRO page (its secondary button navigates there).
/// </summary>
public class ContentDialogs : ContentDialog
{
    public bool ProAccessDialog { get; set; }
}
