/*
 * Animates the tour character and fills its step dots, keeps the sidebar PRO badges and "new" dots
 * in step with the nav state, and runs the header search flyout. Typing fills the flyout list from
 * HeaderSearchCatalog, and keys or clicks pick a hit. ActivateSearchHit then shows a paywall for a
 * locked Pro hit, or checks the matching nav radio and queues a catalog open or a highlight pulse.
 * Most deep links and NavigateToOption build their own HeaderSearchHit and go through the same
 * ActivateSearchHit path, so the Pro gate applies to them too. The _headerSearchOpen flag is set
 * by OpenHeaderSearch and cleared by CloseHeaderSearch, and a pointer press outside the search
 * area closes the flyout.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Views;
using System;
using System.IO;
using System.Linq;

namespace lanneren.Shell
{
	public sealed partial class AppShell
	{
		/// <summary>
		/// Plays two endless mirrored eases on TourCharXf together. The bob moves TranslateY from 5
		/// to -7 over 2200 ms and back, and the sway moves Rotation from -2.4 to 2.4 over 2800 ms
		/// and back. Because the periods differ, the two motions drift against each other instead
		/// of peaking together.
		/// </summary>
		private void StartTourFloat()
		{
			if (TourCharXf == null) return;
			// Stops the earlier storyboard first, so calling this again does not leave two
			// storyboards driving the same properties.
			_tourFloatSb?.Stop();
			var bob = new DoubleAnimation { From = 5, To = -7, Duration = new Duration(TimeSpan.FromMilliseconds(2200)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
			var sway = new DoubleAnimation { From = -2.4, To = 2.4, Duration = new Duration(TimeSpan.FromMilliseconds(2800)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
			Storyboard.SetTarget(bob, TourCharXf);
			Storyboard.SetTargetProperty(bob, "TranslateY");
			Storyboard.SetTarget(sway, TourCharXf);
			Storyboard.SetTargetProperty(sway, "Rotation");
			_tourFloatSb = new Storyboard();
			_tourFloatSb.Children.Add(bob);
			_tourFloatSb.Children.Add(sway);
			_tourFloatSb.Begin();
		}

		/// <summary>
		/// Rebuilds the dots from scratch on every call, one 7-pixel circle per step, with only
		/// index active in the accent brush. For example, active 1 and total 4 give dim, accent,
		/// dim, dim. An out-of-range active leaves every dot dim, and a total of zero leaves the
		/// row empty.
		/// </summary>
		private void FillTourDots(int active, int total)
		{
			if (TourDots == null) return;
			TourDots.Children.Clear();
			var accent = (Brush)Application.Current.Resources["SwAccBrush"];
			var dim = (Brush)Application.Current.Resources["SwCardHiBrush"];
			for (int i = 0; i < total; i++)
				TourDots.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = i == active ? accent : dim });
		}

		private void SyncNavProBadges()
		{
			// PRO badges show only when the sidebar is expanded and the App lacks Pro catalog
			// access. If Application.Current is not App, they stay hidden.
			bool showBadges = !_navCollapsed && Application.Current is App appSbg && !appSbg.HasProCatalogAccess();
			var vis = showBadges ? Visibility.Visible : Visibility.Collapsed;
			if (FooterOgBadge != null) FriendBadges.SetBadges(FooterOgBadge,
				false, Application.Current is App ap && ap.IsLoggedIn && FriendsSync.Current is { } fsf && fsf.Me.Og, 14, true);
			if (NavProBadge_Pro != null) NavProBadge_Pro.Visibility = vis;
			if (NavProBadge_Games != null) NavProBadge_Games.Visibility = vis;
			if (NavProBadge_Apps != null) NavProBadge_Apps.Visibility = vis;
			if (NavProBadge_System != null) NavProBadge_System.Visibility = vis;
			if (NavProBadge_Bios != null) NavProBadge_Bios.Visibility = vis;
			if (NavProBadge_Gpu != null) NavProBadge_Gpu.Visibility = vis;
			if (NavProBadge_Overlay != null) NavProBadge_Overlay.Visibility = vis;
			// Unseen-feature "NEW" dots.
			var newVis = _navCollapsed ? Visibility.Collapsed : Visibility.Visible;
			// Feature dots need both an expanded sidebar and a pending SeenNew key.
			if (NavNew_Bios != null) NavNew_Bios.Visibility = newVis == Visibility.Visible && SeenNew.Pending("bios") ? Visibility.Visible : Visibility.Collapsed;
			if (NavNew_System != null) NavNew_System.Visibility = newVis == Visibility.Visible && SeenNew.Pending("system") ? Visibility.Visible : Visibility.Collapsed;
			if (NavNew_Tools != null) NavNew_Tools.Visibility  = newVis == Visibility.Visible && SeenNew.Pending("tools")  ? Visibility.Visible : Visibility.Collapsed;
			if (NavNew_Pc != null) NavNew_Pc.Visibility        = newVis == Visibility.Visible && SeenNew.Pending("pc")     ? Visibility.Visible : Visibility.Collapsed;
			if (NavNew_Basic != null) NavNew_Basic.Visibility  = newVis == Visibility.Visible && SeenNew.Pending("basic")  ? Visibility.Visible : Visibility.Collapsed;
			// The Support and Friends dots ignore the collapsed state. The Requests dot is
			// inverted: it stays visible until SeenNew has recorded "requests".
			if (NavNew_Support != null) NavNew_Support.Visibility = SupportInbox.HasUnread ? Visibility.Visible : Visibility.Collapsed;
			if (NavNew_Friends != null) NavNew_Friends.Visibility = FriendsSync.HasAttention ? Visibility.Visible : Visibility.Collapsed;
			if (NavNew_Requests != null) NavNew_Requests.Visibility = SeenNew.Has("requests") ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Focusing the box opens the flyout.
		/// </summary>
		private void HeaderSearchBox_GotFocus(object sender, RoutedEventArgs e) => OpenHeaderSearch();
		private void HeaderSearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			SwSearchHint.Sync(HeaderSearchBox, HeaderSearchHint);
			// The hint is synced on every change, but the list is rebuilt only while the flyout is
			// visible or the box has focus.
			if (!(HeaderSearchFlyout?.Visibility == Visibility.Visible) && HeaderSearchBox?.FocusState == FocusState.Unfocused) return;
			FillHeaderSearch();
		}
		private void HeaderSearchBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
		{
			// Escape closes the flyout and Down hands keyboard focus to the first row. Enter
			// activates the selected row, or else the first row, and is marked handled even when
			// the list is empty.
			if (e.Key == Windows.System.VirtualKey.Escape) { CloseHeaderSearch(); e.Handled = true; return; }
			if (e.Key == Windows.System.VirtualKey.Down)
			{
				if (HeaderSearchList?.Items.Count > 0) { HeaderSearchList.SelectedIndex = 0; HeaderSearchList.Focus(FocusState.Keyboard); e.Handled = true; }
				return;
			}
			if (e.Key == Windows.System.VirtualKey.Enter)
			{
				if (HeaderSearchList?.SelectedItem is ListViewItem pick) ActivateSearchHit(pick.Tag as HeaderSearchHit);
				else if (HeaderSearchList?.Items.OfType<ListViewItem>().FirstOrDefault() is ListViewItem first) ActivateSearchHit(first.Tag as HeaderSearchHit);
				e.Handled = true;
			}
		}
		private void HeaderSearchList_ItemClick(object sender, ItemClickEventArgs e)
		{
			// ClickedItem may be the row's grid, a ListViewItem or a bare hit. Both the grid and
			// the item carry the hit in Tag, so the first cast usually succeeds.
			var hit = (e.ClickedItem as FrameworkElement)?.Tag as HeaderSearchHit ?? (e.ClickedItem as ListViewItem)?.Tag as HeaderSearchHit ?? e.ClickedItem as HeaderSearchHit;
			ActivateSearchHit(hit);
		}
		/// <summary>
		/// Closes the flyout and opens the purchase flow, tagged with the "header_search" source.
		/// </summary>
		private void HeaderSearchCta_Click(object sender, RoutedEventArgs e) { CloseHeaderSearch(); TrialUpsellService.OpenPurchase("header_search", true); }
		private void AppShell_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
		{
			// The tooltip is told about every press, whether or not search is open.
			HintToolTip.NotifyOutsidePress(e.OriginalSource as DependencyObject);
			if (!_headerSearchOpen) return;
			// Presses inside the top bar (including the search box) or the flyout keep it open,
			// and any other press closes it.
			if (IsInTree(e.OriginalSource as DependencyObject, Radio_menu_topbar) || IsInTree(e.OriginalSource as DependencyObject, HeaderSearchFlyout)) return;
			CloseHeaderSearch();
		}

		private void OpenHeaderSearch()
		{
			// Search opens only while the top bar is shown. The list is filled and positioned
			// before the flyout becomes visible, and the acrylic refresh is scheduled after that.
			if (Radio_menu_topbar == null || Radio_menu_topbar.Visibility != Visibility.Visible) return;
			FillHeaderSearch();
			PlaceHeaderSearchFlyout();
			if (HeaderSearchFlyout != null) { HeaderSearchFlyout.Visibility = Visibility.Visible; BlurAcrylicRefreshHelper.ScheduleRefresh(HeaderSearchFlyout); }
			_headerSearchOpen = true;
		}

		private void CloseHeaderSearch()
		{
			_headerSearchOpen = false;
			if (HeaderSearchFlyout != null) HeaderSearchFlyout.Visibility = Visibility.Collapsed;
			if (HeaderSearchBox != null && HeaderSearchBox.FocusState != FocusState.Unfocused) HeaderSearchBox.Text = HeaderSearchBox.Text;
		}

		// The flyout is a child of ContentChrome; anchor it under the header search box.
		private void PlaceHeaderSearchFlyout()
		{
			// Does nothing unless the flyout, the top bar and ContentChromeGrid all exist.
			if (HeaderSearchFlyout == null || Radio_menu_topbar == null || ContentChromeGrid == null) return;
			try
			{
				// Maps the point 6 pixels below the top bar's left edge into ContentChromeGrid
				// coordinates. A bar at (300, 10) with a height of 36 gives (300, 52), which
				// passes both clamps unchanged.
				var p = Radio_menu_topbar.TransformToVisual(ContentChromeGrid)
					.TransformPoint(new Windows.Foundation.Point(0, Radio_menu_topbar.ActualHeight + 6));
				// The margin keeps X at 8 or more and Y at 48 or more, and the width is at least
				// 280 or the bar's width.
				HeaderSearchFlyout.Margin = new Thickness(Math.Max(8, p.X), Math.Max(48, p.Y), 0, 0);
				HeaderSearchFlyout.Width = Math.Max(280, Radio_menu_topbar.ActualWidth);
			}
			catch { HeaderSearchFlyout.Margin = new Thickness(180, 52, 0, 0); }
		}

		private void FillHeaderSearch()
		{
			if (HeaderSearchList == null) return;
			// A missing box queries with empty text.
			var hits = HeaderSearchCatalog.Query(HeaderSearchBox?.Text ?? "", 14);
			bool canPro = Application.Current is App ax && ax.HasProCatalogAccess();
			bool anyPro = false;
			HeaderSearchList.Items.Clear();
			foreach (var hit in hits)
			{
				if (hit.IsPro) anyPro = true;
				HeaderSearchList.Items.Add(BuildSearchRow(hit, canPro));
			}
			if (HeaderSearchEmpty != null) HeaderSearchEmpty.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			// The Pro prompt hides when the user has Pro access, or when there are hits and none
			// is Pro. For example, no access and zero hits shows it, while three non-Pro hits hide
			// it.
			if (HeaderSearchProCta != null) HeaderSearchProCta.Visibility = canPro || (!anyPro && hits.Count != 0) ? Visibility.Collapsed : Visibility.Visible;
			if (HeaderSearchList != null) HeaderSearchList.Visibility = hits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		}

		private ListViewItem BuildSearchRow(HeaderSearchHit hit, bool canPro)
		{
			// A locked row is a Pro hit without access. It gets a dimmed icon at 0.55 opacity, a
			// dim title and a row opacity of 0.92.
			bool locked = hit.IsPro && !canPro;
			var grid = new Grid { ColumnSpacing = 10 };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var icon = new Microsoft.UI.Xaml.Shapes.Path
			{
				Width = 16, Height = 16, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, StrokeThickness = 1.6,
				StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round, StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
				StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round, Fill = null,
				VerticalAlignment = VerticalAlignment.Center, Opacity = locked ? 0.55 : 1
			};
			// The icon geometry is parsed from the hit's path string, and a parse failure leaves
			// the icon blank rather than failing the row.
			try { icon.Data = XamlBindingHelper.ConvertValue(typeof(Geometry), hit.Icon) as Geometry; } catch { }
			icon.Stroke = (Brush)Application.Current.Resources[locked ? "SwDimBrush" : "SwMutedBrush"];
			grid.Children.Add(icon);

			var title = new TextBlock { Text = hit.Title, FontFamily = (FontFamily)Application.Current.Resources["SwFontMedium"], FontSize = 12.5, Foreground = (Brush)Application.Current.Resources[locked ? "SwDimBrush" : "SwFgBrush"], TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
			FrameworkElement label = title;
			// Only game, app and opti hits get the Group line under the title.
			if (hit.Kind == "game" || hit.Kind == "app" || hit.Kind == "opti")
				label = new StackPanel {
					Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = {
						title,
						new TextBlock { Text = hit.Group, FontFamily = (FontFamily)Application.Current.Resources["SwFont"], FontSize = 10.5,
							Foreground = (Brush)Application.Current.Resources["SwDimBrush"], TextTrimming = TextTrimming.CharacterEllipsis }
					}
				};
			Grid.SetColumn(label, 1);
			grid.Children.Add(label);

			// The hit is stored on both the grid and the item, so ItemClick and the Enter key both
			// recover it.
			grid.Tag = hit;
			// Any Pro hit gets the PRO badge in the third column, even when it is unlocked.
			if (hit.IsPro)
			{
				var badge = new Border { Style = Application.Current.Resources["SwNavProMini"] as Style,
					Child = new TextBlock { Text = "PRO", Style = Application.Current.Resources["SwPbadgeText"] as Style, FontSize = 8.5 } };
				Grid.SetColumn(badge, 2);
				grid.Children.Add(badge);
			}

			return new ListViewItem { Content = grid, Tag = hit, Padding = new Thickness(8, 7, 8, 7), MinHeight = 0, Opacity = locked ? 0.92 : 1 };
		}

		// lanneren:// deep link onto a shell page.
		private void OpenDeepLink(string target)
		{
			string page = DeepLink.PageOf(target);
			string navName;
			// An unknown page exits before any side effect, including the card hop.
			if (!DeepLink.Pages.TryGetValue(page, out navName)) return;
			// Optional inbox-card hop. A friends page already built only renders on a sync change,
			// so a forced sync hands it the card.
			var cardPid = DeepLink.CardPidOf(target);
			// Stores the card id in FriendsView.PendingCardPid, then forces a sync.
			if (cardPid != null) { FriendsView.PendingCardPid = cardPid; FriendsSync.RequestNow(); }
			bool pro = page == "pro";
			if (page == "requests")
			{
				// The request id is whatever follows the first slash, so "requests/42" gives 42. A
				// missing or non-numeric id stays 0.
				int slash = target.IndexOf('/');
				int reqId = 0;
				if (slash > 0 && int.TryParse(target[(slash + 1)..], out var rid)) reqId = rid;
				NavigateToRequests(null, reqId);
				return;
			}
			// "tools/" with a name opens that tool without awaiting it. A bare "tools" falls
			// through to plain navigation.
			if (page == "tools" && target.Length > "tools/".Length)
			{
				_ = OpenToolFromShortcutAsync(target[("tools/".Length)..]);
				return;
			}
			// Same arrival target as a manual sidebar click, but via the search-hit path
			// so the Pro gate applies.
			ActivateSearchHit(new HeaderSearchHit { Title = LangExtension.Get("nav_pro", "PRO"), NavName = navName, IsPro = pro, Kind = "nav" });
		}

		/// <summary>
		/// Builds an opti hit carrying a highlight, so after navigating ActivateSearchHit queues
		/// PulseSearchTarget for it.
		/// </summary>
		internal void NavigateToOption(string navName, string highlight, bool pro, string title) =>
			ActivateSearchHit(new HeaderSearchHit { Title = title, NavName = navName, Highlight = highlight, IsPro = pro, Kind = "opti" });

		private void ActivateSearchHit(HeaderSearchHit hit)
		{
			if (hit == null) return;
			// A null hit is ignored.
			bool canPro = Application.Current is App ap && ap.HasProCatalogAccess();
			// A locked hit opens the paywall dialog, which offers purchase and trial actions and
			// shows the trial button only when TrialUiHelper allows it. Without a XamlRoot, only
			// the flyout's Pro prompt is made visible.
			if (hit.IsPro && !canPro)
			{
				CloseHeaderSearch();
				if (XamlRoot != null)
				{
					bool trialCta = TrialUiHelper.CanOfferTrial(Application.Current as App);
					PaywallCatalogUpsellDialog.Show(
						XamlRoot,
						string.Format(LangExtension.Get("paywall_opti_upsell_title", null), hit.Title),
						LangExtension.Get("paywall_opti_upsell_body", null),
						() => TrialUpsellService.OpenPurchase("header_search", true),
						() => new Functions().BTNTrial(),
						trialCta);
				}
				else if (HeaderSearchProCta != null) HeaderSearchProCta.Visibility = Visibility.Visible;
				return;
			}
			CloseHeaderSearch();
			// Clears the query and resyncs the hint before navigating.
			if (HeaderSearchBox != null) HeaderSearchBox.Text = "";
			SwSearchHint.Sync(HeaderSearchBox, HeaderSearchHint);
			var nav = EnumNavRadios().FirstOrDefault(r => r.Name == hit.NavName);
			if (nav != null)
			{
				// When the radio is already checked, setting IsChecked to true again changes
				// nothing and raises no Checked event, so the panel is shown directly instead.
				if (nav.IsChecked == true) ShowPanel(nav);
				else nav.IsChecked = true;
			}
			// An unmatched NavName skips navigation, but the deferred steps below still run.
			// Catalog opening is queued at low priority so the page switch runs first.
			if (hit.Kind == "game" || hit.Kind == "app")
			{
				DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
				{
					// The hit's catalog entry opens on its page (OpenCatalogFromSearch).
					OpenCatalogFromSearch(hit);
				});
			}
			else if (!string.IsNullOrWhiteSpace(hit.Highlight))
				DispatcherQueue.TryEnqueue(() => PulseSearchTarget(hit.NavName, hit.Highlight!));
		}

	}
}
