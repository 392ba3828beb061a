/*
 * Orders dotted version strings numerically segment by segment through a nested comparer, and
 * syncs the ChoosePriority selection with the priority that CheckPriority reports for the
 * executable named in GAMEEXE. The selectchangelock flag is raised during that sync and cleared
 * after a short delay.
 */
using lanneren.Core;
using System.Windows.Controls;



namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, System.IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private sealed class McVersionComparer : System.Collections.Generic.IComparer<string>
        {
            public static readonly McVersionComparer Instance = new McVersionComparer();

            public int Compare(string x, string y)
            {
                int[] xParts = ParseMcVersionParts(x);
                int[] yParts = ParseMcVersionParts(y);
                // Missing trailing segments count as 0, so "1.9" against "1.10" compares 9 with 10
                // and "1.9" sorts first.
                int max = System.Math.Max(xParts.Length, yParts.Length);
                for (int i = 0; i < max; i++)
                {
                    int xp = (i < xParts.Length) ? xParts[i] : 0;
                    int yp = (i < yParts.Length) ? yParts[i] : 0;
                    int cmp = xp.CompareTo(yp);
                    if (cmp != 0) return cmp;
                }
                // Numeric ties such as "1.20" versus "1.20.0" fall back to case-insensitive
                // ordinal text order.
                return string.Compare(x, y, System.StringComparison.OrdinalIgnoreCase);
            }

            private static int[] ParseMcVersionParts(string v)
            {
                // Null or empty input yields no segments, so it compares as all zeros.
                if (string.IsNullOrEmpty(v)) return System.Array.Empty<int>();
                var raw = v.Split(new[] { '.' });
                var result = new int[raw.Length];
                for (int i = 0; i < raw.Length; i++)
                {
                    int n;
                    // Non-numeric segments become 0.
                    result[i] = int.TryParse(raw[i], out n) ? n : 0;
                }
                return result;
            }
        }

        private async void RunSelectChangedLockAsync()
        {
            selectchangelock = true;
            string priority = new lanneren.Engine.optimizeGames().CheckPriority(GAMEEXE.Text);
            // Both spellings of above normal map to index 1; any unmatched string leaves the
            // selection unchanged.
            if (priority == "normal") ChoosePriority.SelectedIndex = 0;
            else if (priority == "abovenormal" || priority == "above normal") ChoosePriority.SelectedIndex = 1;
            else if (priority == "high") ChoosePriority.SelectedIndex = 2;
            await System.Threading.Tasks.Task.Delay(20);
            // This runs only after the 20 ms await, so work during that window still sees the lock
            // set.
            selectchangelock = false;
        }
    }
}
