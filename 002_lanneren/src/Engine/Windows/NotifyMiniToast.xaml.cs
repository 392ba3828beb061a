using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>
/// The LanneRen mini toast of a notification (NotifyPrefs.Style 0, in game InGame 2): title and text
/// at the ToastPos corner of the primary work area, at most three stacked, the newest at the corner.
/// It closes after ToastSeconds, counted only while the pointer is off the card; a click on the card,
/// or on its Open button (ToastWithButton), closes it and runs the item's Open. It takes no focus.
/// </summary>
public sealed partial class NotifyMiniToast : AppWindowBase
{
    private const int ToastDipWidth = 360, ToastDipHeight = 84, MarginPx = 16, MaxShown = 3;

    // The toasts on screen, oldest first.
    private static readonly List<NotifyMiniToast> Shown = new();
    private readonly NotifyItem _item;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _secondsLeft = NotifyPrefs.ToastSeconds;
    private bool _hovered;

    private NotifyMiniToast(NotifyItem item)
    {
        InitializeComponent();
        UseToastChrome(false);
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        if (AppWindow.Presenter is OverlappedPresenter op) { op.IsResizable = false; op.IsMaximizable = false; op.IsMinimizable = false; op.IsAlwaysOnTop = true; }
        _item = item;
        TitleText.Text = item.Title ?? "";
        BodyText.Text = item.Text ?? "";
        OpenButton.Content = LangExtension.Get("Open", "Open");
        OpenButton.Visibility = NotifyPrefs.ToastWithButton ? Visibility.Visible : Visibility.Collapsed;
        _timer.Tick += (_, _) => { if (!_hovered && --_secondsLeft <= 0) Dismiss(); };
    }

    /// <summary>Shows a toast for the item, from any thread; with three on screen the oldest closes.</summary>
    internal static void Show(NotifyItem item) => UiDispatcher.Enqueue(() =>
    {
        if (Shown.Count >= MaxShown) Shown[0].Dismiss();
        var toast = new NotifyMiniToast(item);
        Shown.Add(toast);
        Restack();
        toast.AppWindow.Show(false);
        toast._timer.Start();
    });

    private static void Restack()
    {
        var work = DisplayArea.Primary.WorkArea;
        for (int i = 0; i < Shown.Count; i++)
            Shown[i].AppWindow.MoveAndResize(TrayIconAnchorHelper.Place(work,
                TrayIconAnchorHelper.GetToastPixelSize(ToastDipWidth, ToastDipHeight, Shown[i]), NotifyPrefs.ToastPos, Shown.Count - 1 - i, MarginPx));
    }

    /// <summary>Closes the toast and closes the gap it leaves; false when it was closed already.</summary>
    private bool Dismiss()
    {
        if (!Shown.Remove(this)) return false;
        _timer.Stop();
        Close();
        Restack();
        return true;
    }

    private void Open()
    {
        if (Dismiss()) _item.Open?.Invoke();
    }

    private void Toast_Tapped(object sender, TappedRoutedEventArgs e) => Open();

    private void OpenButton_Click(object sender, RoutedEventArgs e) => Open();

    private void Toast_PointerEntered(object sender, PointerRoutedEventArgs e) => _hovered = true;

    private void Toast_PointerExited(object sender, PointerRoutedEventArgs e) => _hovered = false;
}
