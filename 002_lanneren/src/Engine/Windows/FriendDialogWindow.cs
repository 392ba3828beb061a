/*
 * Builds a small fixed-size popup that callers fill after construction (a header through SetPerson
 * or SetIconHeader, a body through SetBody, footer actions through AddButton) and then show with
 * ShowModalAsync, which resolves to the id of the button that closed it. The _busy flag links the
 * button clicks, the Esc key and the close button: while an async handler runs, every registered
 * button is disabled and closing is ignored. Result stays null when the window is dismissed
 * without a button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows;

/// <summary>Small popup surface for Friends actions: title bar with Esc close,
/// avatar header, swappable body, and action buttons (primary/ghost/danger,
/// chosen by their look). A button with a handler keeps the window busy while
/// the handler runs (Esc and close ignored, buttons disabled), and the window
/// closes with the button's id once the handler reports success.</summary>
public sealed partial class FriendDialogWindow : Core.Compat.AppWindowBase
{
    /// <summary>
    /// Stays null unless a button click closes the window; Esc and the title-bar close leave it
    /// null, so ShowModalAsync returns null for a dismissal.
    /// </summary>
    public string? Result { get; private set; }
    private readonly List<Button> _buttons = new();
    /// <summary>
    /// Read by the Esc handler, Close_Click and every button click; it is written only through
    /// SetBusy, so the buttons' enabled state always matches it.
    /// </summary>
    private bool _busy;

    public FriendDialogWindow(int width, int height) : base()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(width, height);
        CenterOnScreen();
        // Only an overlapped presenter exposes the resize and maximize switches; other presenters
        // are left unchanged.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
        }
        // Esc is caught on the root content element, so it also works while focus is inside the
        // body. It is ignored while busy so a running handler is not cut off by the window
        // closing.
        if (Content is FrameworkElement root)
            root.KeyDown += (_, e) =>
            {
                if (e.Key == global::Windows.System.VirtualKey.Escape && !_busy)
                {
                    e.Handled = true;
                    Close();
                }
            };
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Header avatar initial, status dot and badge chips for a
    /// contact, above the [kicker +] title [+ subtitle].</summary>
    public void SetPerson(string nick, string? subtitle, Brush? statusBrush, bool demo, bool pro, string? kicker = null, bool verified = false)
    {
        // Initial takes the first letter or digit, for example "_jan99" gives "J".
        AvatarText.Text = Initial(nick);
        if (statusBrush != null)
        {
            StatusDot.Fill = statusBrush;
            StatusDot.Visibility = Visibility.Visible;
        }
        // The status brush also colours the subtitle, so the status line matches the dot.
        SetTexts(kicker, nick, subtitle, statusBrush);
        if (verified) TitleRow.Children.Add(FriendBadges.Verified(18));
        // Chip takes its text and border colour from the first key and its background from the
        // second; only the demo chip gets a tooltip.
        if (demo) TitleRow.Children.Add(Chip("D", "SwWarnBrush", "SwWarnSoftBrush", Core.LangExtension.Get("friends_demo_badge", "Konto demo")));
        if (pro) TitleRow.Children.Add(Chip("PRO", "SwAccHiBrush", "SwAccSoftBrush", null));
    }

    /// <summary>Header in the wizard style: a FontIcon glyph in the avatar
    /// slot plus kicker, title and optional subtitle.</summary>
    public void SetIconHeader(string glyph, string title, string? subtitle = null, string? kicker = null)
    {
        // Hides the initial letter so the glyph alone fills the avatar slot.
        AvatarText.Visibility = Visibility.Collapsed;
        AvatarIcon.Glyph = glyph;
        AvatarIcon.Visibility = Visibility.Visible;
        SetTexts(kicker, title, subtitle, null);
    }

    private void SetTexts(string? kicker, string title, string? subtitle, Brush? subtitleBrush)
    {
        TitleText.Text = title;
        // Window title, for example "Anna" becomes "Anna - LanneRen".
        Title = title + " - LanneRen";
        // An empty or whitespace kicker or subtitle leaves that element untouched, so it stays
        // hidden unless an earlier call showed it.
        if (!string.IsNullOrWhiteSpace(kicker))
        {
            Kicker.Text = kicker.ToUpperInvariant();
            Kicker.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            SubtitleText.Text = subtitle;
            if (subtitleBrush != null) SubtitleText.Foreground = subtitleBrush;
            SubtitleText.Visibility = Visibility.Visible;
        }
    }

    public void SetBody(UIElement body) => BodyHost.Content = body;

    /// <summary>
    /// Returning false keeps the window open, so the handler can report a failure and let the user
    /// try again.
    /// </summary>
    public delegate Task<bool> ButtonHandler();

    public enum Look { Primary, Secondary, Danger }

    public Button AddButton(string id, string text, Look look, string? glyph = null,
        ButtonHandler? handler = null, bool left = false)
    {
        // Danger buttons use the ghost style and are told apart only by the warning foreground set
        // below.
        var button = new Button
        {
            Content = ButtonContent(text, glyph),
            Style = (Style)Application.Current.Resources[look == Look.Primary ? "SwAccentButton" : "SwGhostButton"],
            MinWidth = 96
        };
        if (look == Look.Danger) button.Foreground = Res("SwWarnBrush");
        AutomationProperties.SetName(button, text);
        button.Click += async (_, _) =>
        {
            // Drops a second click that arrives before the buttons are disabled.
            if (_busy) return;
            bool ok = true;
            if (handler != null)
            {
                // The finally re-enables the buttons even if the handler throws; the exception
                // then leaves the click handler and Result is not set.
                SetBusy(true);
                try { ok = await handler(); }
                finally { SetBusy(false); }
            }
            if (ok)
            {
                Result = id;
                Close();
            }
        };
        (left ? FooterLeft : FooterRight).Children.Add(button);
        // Tracked so SetBusy reaches every button, on either side of the footer.
        _buttons.Add(button);
        return button;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        foreach (var b in _buttons) b.IsEnabled = !busy;
    }

    /// <summary>An action button's content: plain text or a small icon + text row.</summary>
    public static object ButtonContent(string text, string? glyph)
    {
        if (glyph == null) return text;
        // Spacing is dropped for icon-only buttons, so ButtonContent("", glyph) yields a panel
        // holding just the icon.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = text.Length > 0 ? 7 : 0 };
        panel.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (text.Length > 0) panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private static Border Chip(string text, string fg, string bg, string? tip)
    {
        var border = new Border
        {
            Background = Res(bg),
            BorderBrush = Res(fg),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"],
                Foreground = Res(fg)
            }
        };
        if (tip != null) ToolTipService.SetToolTip(border, tip);
        return border;
    }

    private static string Initial(string nick)
    {
        // Falls back to "?" for an empty nick or one with no letters or digits.
        foreach (var c in nick) if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        return "?";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) Close();
    }

    /// <summary>
    /// With a visible main window the dialog is shown owned by it; otherwise it is activated on its
    /// own and awaited through its Closed event.
    /// </summary>
    public async Task<string?> ShowModalAsync()
    {
        var main = App.ResolveMainWindow();
        if (main != null && main.AppWindow.IsVisible)
        {
            await ShowOwnedAsync(main);
            return Result;
        }
        var tcs = new TaskCompletionSource();
        // TrySetResult tolerates Closed being raised more than once.
        Closed += (_, _) => tcs.TrySetResult();
        ActivatePainted();
        // ConfigureAwait(true) resumes on the captured context before Result is read.
        await tcs.Task.ConfigureAwait(true);
        return Result;
    }
}
