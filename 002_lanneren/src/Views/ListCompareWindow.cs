/*
 * Shows a modal dialog that compares the user's process list with another person's and lets them
 * import entries. ShowAsync builds two columns, three footer buttons and a local refresh routine,
 * then waits for the dialog to close. Every change goes through the caller's apply callback, and
 * refresh repaints both columns from the current contents of mine and theirs only when apply
 * reports success. Names are compared without regard to case in every check, so "App.exe" and
 * "app.exe" count as the same process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    // Compact comparison of your excludelist (left) with someone's (right) so you can
    // see at a glance which processes they exclude that you don't, and import any of them.
    internal static class ListCompareWindow
    {
        public static async Task ShowAsync(string title, string nick,
                                           IReadOnlyList<string> theirs, List<string> mine,
                                           Func<IReadOnlyList<string>, bool, Task<bool>> apply)
        {
            // The numbers are handed straight to the dialog window's constructor.
            var w = new FriendDialogWindow(720, 640);

            w.SetIconHeader("\uE8FD", title,
                string.Format(L("friends_listwin_sub", "Twoja lista i lista {0}. Dodaj pojedyncze procesy albo wszystkie brakujące naraz."), nick), null);

            // --- compose (everything WE own: builders, titles, buttons) ---
            var mineCol = new StackPanel { Spacing = 2 };
            var theirsCol = new StackPanel { Spacing = 2 };
            var mineHead = Head("");
            var theirsHead = Head("");
            // Declared here so the refresh closure can capture it. It is assigned by AddButton
            // further down with an empty label, and the first refresh call, made after that, fills
            // in its text and enabled state.
            Button addAll = null;

            // refresh() re-paints both columns, so the popup reflects a merge straight away.
            void refresh()
            {
                // Both sets are rebuilt on each call because apply may have changed mine since the
                // last paint.
                var have = new HashSet<string>(mine, System.StringComparer.OrdinalIgnoreCase);
                var theyHave = new HashSet<string>(theirs, System.StringComparer.OrdinalIgnoreCase);
                // Counts over theirs, so duplicates count each time: with mine {a.exe} and theirs
                // {A.EXE, b.exe, b.exe}, missing is 2.
                int missing = theirs.Count(t => !have.Contains(t));

                mineHead.Text = L("friends_listwin_mine", "U ciebie") + "  ·  " + mine.Count;
                theirsHead.Text = string.Format(L("friends_listwin_theirs", "U {0}"), nick) + "  ·  " + theirs.Count;
                if (addAll is not null)
                {
                    addAll.Content = FriendDialogWindow.ButtonContent(
                        string.Format(L("friends_listwin_add_all", "Dodaj brakujące ({0})"), missing),
                        "\uE710");
                    // With nothing left to import, the merge button is disabled instead of hidden.
                    addAll.IsEnabled = missing > 0;
                }

                mineCol.Children.Clear();
                if (mine.Count == 0) mineCol.Children.Add(Muted(L("friends_listwin_empty", "Lista jest pusta.")));
                // Entries you share with them get no note, so only the ones unique to you stand
                // out.
                foreach (var p in mine) mineCol.Children.Add(Item(p, theyHave.Contains(p) ? null : L("friends_listwin_only_mine", "Tylko u ciebie"), null));

                theirsCol.Children.Clear();
                if (theirs.Count == 0) theirsCol.Children.Add(Muted(L("friends_listwin_empty", "Lista jest pusta.")));
                foreach (var p in theirs)
                {
                    // Entries you already have get a note and no button, so each Add button in
                    // this column is for a process you lack.
                    if (have.Contains(p)) { theirsCol.Children.Add(Item(p, L("friends_listwin_both", "Masz już"), null)); continue; }
                    var add = new Button { Content = FriendDialogWindow.ButtonContent(L("friends_listwin_add", "Dodaj"), "\uE710"),
                        Style = (Style)Application.Current.Resources["SwGhostButton"],
                        Padding = new Thickness(10, 3, 10, 3), FontSize = 12, MinHeight = 0, MinWidth = 0 };
                    UiCursor.SetKind(add, "Hand");
                    // The button is disabled while apply runs so a double click cannot import
                    // twice. On success refresh rebuilds the column, so this button is discarded.
                    // On failure it is re-enabled so the user can retry.
                    add.Click += async (_, _) => { add.IsEnabled = false; if (await apply(new[] { p }, true)) refresh(); else add.IsEnabled = true; };
                    theirsCol.Children.Add(Item(p, null, add));
                }
            }

            // Replace your list with theirs as a whole.
            async Task<bool> replaceList()
            {
                // Passes false as the second argument, unlike the per-item and merge paths, which
                // pass true.
                if (await apply(theirs, false)) refresh();
                return false;
            }

            // Merge every process of theirs that you lack in one go.
            async Task<bool> mergeMissing()
            {
                var have = new HashSet<string>(mine, System.StringComparer.OrdinalIgnoreCase);
                // Duplicates in theirs are kept, so a name listed twice is passed to apply twice.
                var imported = theirs.Where(t => !have.Contains(t)).ToList();
                if (imported.Count == 0) return false;      // nothing to merge, nothing changed
                if (await apply(imported, true)) refresh();
                return false;
            }

            var head = Column(mineHead, mineCol);
            var other = Column(theirsHead, theirsCol);
            // The left column stays in grid column 0 by default; only the right one needs an
            // explicit index.
            Grid.SetColumn(other, 1);
            var cols = new Grid { ColumnSpacing = 14 };
            // Two star columns split the width evenly between the lists.
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cols.Children.Add(head); cols.Children.Add(other);
            w.SetBody(cols);

            w.AddButton("replace", L("friends_listwin_replace", "Zastąp moją listę"), FriendDialogWindow.Look.Secondary, "\uE8AB", replaceList, true);
            addAll = w.AddButton("addall", "", FriendDialogWindow.Look.Primary,
                "\uE710", mergeMissing, false);
            // No handler is given, so this button only dismisses the dialog.
            w.AddButton("close", L("friends_close", "Zamknij"), FriendDialogWindow.Look.Secondary, null, null, false);

            // --- assemble (build both columns, then show) ---
            refresh();
            await w.ShowModalAsync();
        }

        /// <summary>
        /// Looks up a localized string, using the Polish fallback when the key has no entry.
        /// </summary>
        private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

        private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        /// <summary>
        /// Starts with empty text; refresh writes the label and count into it.
        /// </summary>
        private static TextBlock Head(string text) => new TextBlock
        {
            Text = text, Foreground = Res("SwMutedBrush"),
            FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"],
            FontSize = 11, CharacterSpacing = 60, Margin = new Thickness(14, 10, 14, 8)
        };

        private static TextBlock Muted(string text) => new TextBlock
        {
            Text = text, Foreground = Res("SwDimBrush"), FontSize = 12.5, Margin = new Thickness(14, 6, 14, 6)
        };

        /// <summary>
        /// The header sits in an auto-sized row, and the list scrolls in the star row below it.
        /// This keeps headings visible while long lists scroll, and MinHeight stops short lists
        /// from collapsing the card.
        /// </summary>
        private static Border Column(TextBlock head, StackPanel items)
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(head);
            var scroll = new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(scroll, 1);
            g.Children.Add(scroll);
            return new Border
            {
                Background = Res("SwCardBrush"), BorderBrush = Res("SwTileBorderBrush"), BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)Application.Current.Resources["SwRadiusS"], Child = g, MinHeight = 320
            };
        }

        // One row per process: the bare name first (that is what matters), then what we think
        // of it as a quiet detail. `action` (a button) takes that slot instead when there is one.
        private static Grid Item(string name, string note, Button action)
        {
            var g = new Grid { Padding = new Thickness(14, 5, 10, 5), ColumnSpacing = 8 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The name column takes the leftover width and trims with an ellipsis. The tooltip on
            // the next line shows the full name when it is cut.
            var nm = new TextBlock { Text = name, Foreground = Res("SwFgBrush"), FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(nm, name);
            g.Children.Add(nm);
            // When both are given, the action button takes the right-hand slot and the note is
            // dropped. When neither is given, the row holds only the name.
            UIElement right = action;
            if (right is null && note is not null)
                right = new TextBlock { Text = note, Foreground = Res("SwDimBrush"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            // The cast is needed because Grid.SetColumn takes a FrameworkElement, while right is
            // typed as UIElement.
            if (right is not null) { Grid.SetColumn((FrameworkElement)right, 1); g.Children.Add(right); }
            return g;
        }
    }
}
