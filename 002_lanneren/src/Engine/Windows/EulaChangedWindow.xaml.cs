/*
 * Shows a fixed-size modal prompt about changed license terms. Accepting records the meta's
 * Updated value, sets Accepted and raises Finished once before dismissing the window. Closing
 * instead exits the whole process. The two link handlers open the language-specific terms pages.
 */
using System;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Legal;
using lanneren.Models;

namespace lanneren.Engine.Windows;

/// <summary>
/// "License terms updated" prompt. Accept records the new terms version and closes the prompt;
/// closing the window exits the application.
/// </summary>
public sealed partial class EulaChangedWindow : AppWindowBase
{
	private readonly EulaUpdateAccept.EulaMeta _meta;
	/// <summary>
	/// Guards Finish so that Finished fires and the window dismisses at most once.
	/// </summary>
	private bool _finished;

	public EulaChangedWindow(EulaUpdateAccept.EulaMeta meta)
	{
		_meta = meta;
		InitializeComponent();

		UsePopupDialogChrome(true);
		SetTitleBar(TitleBar);
		SetSize(480, 340);
		CenterOnScreen();
		// Resizing, maximising and minimising are disabled so the prompt keeps its set size.
		if (AppWindow.Presenter is OverlappedPresenter p)
		{
			p.IsResizable = false;
			p.IsMaximizable = false;
			p.IsMinimizable = false;
		}
		ApplyTaskbarChrome(LangExtension.Get("eula_changed_title", "License terms updated"),
			"Assets/Images/LanneRen-Logo-bubble.ico");
		WindowDwmHelper.TrySetShownInSwitchers(AppWindow, true);
		ActivatePainted();
	}

	public bool Accepted { get; private set; }
	public event Action? Finished;

	private void LinkPl_Click(object sender, RoutedEventArgs e)
		=> new Functions().OpenBrowserSafe(_meta.UrlPl, TrayUrlBrowserMode.ReuseTab, null);

	private void LinkEn_Click(object sender, RoutedEventArgs e)
		=> new Functions().OpenBrowserSafe(_meta.UrlEn, TrayUrlBrowserMode.ReuseTab, null);

	private void Accept_Click(object sender, RoutedEventArgs e)
	{
		// Acceptance is stored before Accepted is set and Finished raised, so listeners see it
		// already recorded.
		EulaUpdateAccept.RecordAccepted(_meta.Updated);
		Accepted = true;
		Finish();
	}

	private void Close_func(object sender, RoutedEventArgs e)
	{
		// The process ends at once, so Finished is never raised on this path.
		Environment.Exit(0);
	}

	private void Finish()
	{
		if (_finished) return;
		_finished = true;
		Finished?.Invoke();
		SafeDismiss();
	}
}
