using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// How to reset the BIOS when a tuned setting does not boot: the BiosResetGuide panel (methods A1-A7
/// with the board diagram, the board's own way first when the board is known) in its own window.
/// </summary>
public sealed class BiosResetWindow : AppWindowBase
{
    private static BiosResetWindow? _open;

    private BiosResetWindow(string board)
    {
        Title = T("bt_reset_title", "Reset BIOS-u");
        UsePopupDialogChrome(false);
        SetSize(860, 620);
        SetMinSize(420, 420);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p) p.IsMaximizable = false;
        var guide = new lanneren.Views.BiosResetGuide();
        guide.SetBoard(board);
        Content = new ScrollViewer { Content = new Border { Padding = new Thickness(20), Child = guide } };
        Closed += (_, _) => { guide.Stop(); if (ReferenceEquals(_open, this)) _open = null; };
    }

    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);

    /// <summary>Shows the guide for this board (one window at a time); owner is not used for placement.</summary>
    internal static void ShowFor(string board, Window? owner = null)
    {
        try
        {
            _open?.Close();
            _open = new BiosResetWindow(board ?? "");
            _open.ActivatePainted();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[BiosResetWindow] " + ex.Message); }
    }
}
