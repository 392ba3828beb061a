/*
 * Fits the tool lists to the available width and sets up the end-task entry's text and switch.
 * ReflowTools picks one or two columns and redraws the row separators in four lists. Only when the
 * column count changes does it call PlaceActions on each row grid to move the action controls. The
 * end-task helpers choose Polish or English text and turn a state string into the switch position.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class ToolsView : UserControl
    {
        void ReflowTools(double width)
        {
            if (ToolsSpaceList == null || ToolsFixList == null || ToolsSpeedList == null || ToolsWindowsList == null || width < 1) return;
            // Usable width is the width minus 48, capped at 920, so every width from 968 up gives
            // the same choice; anything below ToolsNarrowWidth drops to one column.
            int cols = Math.Min(920, width - 48) < ToolsNarrowWidth ? 1 : 2;
            // Separators are redrawn on every call, but rows are rearranged only when the column
            // count differs from the stored one.
            bool changed = cols != _toolsCols;
            _toolsCols = cols;
            foreach (StackPanel list in new[] { ToolsSpaceList, ToolsFixList, ToolsSpeedList, ToolsWindowsList })
            {
                Border lastVisible = null;
                foreach (UIElement child in list.Children)
                {
                    Border b = child as Border;
                    if (b == null) continue;
                    b.BorderThickness = new Thickness(0, 0, 0, 1);
                    if (b.Visibility == Visibility.Visible) lastVisible = b;
                    if (changed && b.Child is Grid g) PlaceActions(g, cols == 1);
                }
                // Each border first gets a bottom line, then the last visible row loses it, so the
                // list ends without a trailing rule.
                if (lastVisible != null) lastVisible.BorderThickness = new Thickness(0);
            }
        }

        static void PlaceActions(Grid grid, bool narrow)
        {
            if (narrow && grid.RowDefinitions.Count == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            foreach (FrameworkElement child in grid.Children.OfType<FrameworkElement>())
            {
                if (child.Tag as string != "act") continue;
                // Narrow mode puts tagged controls in the last row, column 1, spanning two,
                // left-aligned with 8 above; wide mode returns them to row 0, column 2,
                // right-aligned.
                Grid.SetRow(child, narrow ? Math.Max(0, grid.RowDefinitions.Count - 1) : 0);
                Grid.SetColumn(child, narrow ? 1 : 2);
                Grid.SetColumnSpan(child, narrow ? 2 : 1);
                child.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                child.Margin = new Thickness(0, narrow ? 8 : 0, 0, 0);
            }
        }

        void ApplyEndTaskCopy()
        {
            bool pl = Application.Current is App app && app.language == "pl-PL";
            if (EndTaskTitle != null)
                EndTaskTitle.Text = pl ? "Zakończ zadanie na pasku" : "End task on the taskbar";
            if (EndTaskDesc != null)
                EndTaskDesc.Text = pl
                    ? "Prawy przycisk na ikonie uruchomionego programu dostaje pozycję Zakończ zadanie. Widać ją od razu. To wygoda, nie FPS."
                    : "Right-click a running app on the taskbar to get End task. It shows up right away. This is convenience, not FPS.";
        }

        void ApplyEndTaskUi(string state)
        {
            // Any value other than "enabled" in any letter case, null included, turns the switch
            // off.
            _endTaskEnabled = string.Equals(state, "enabled", StringComparison.OrdinalIgnoreCase);
            SetSwitch(EndTaskSwitch, _endTaskEnabled);
        }

        async void ShowToolUpsell(string source, string titlePl, string bodyPl, string titleEn, string bodyEn)
        {
            // Arguments are passed on reordered: both titles come before both bodies.
            StartAiToolOffer(source, titlePl, titleEn, bodyPl, bodyEn);
        }
    }
}
