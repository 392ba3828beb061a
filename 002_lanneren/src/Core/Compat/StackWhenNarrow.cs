/*
 * Attached properties that switch a Grid between a side-by-side layout and a stacked one when its
 * width crosses a threshold. Setting Width on a Grid hooks its SizeChanged event. On each resize
 * the new width is compared with that threshold, and only when the Grid's stored State changes are
 * the children of its last column moved into a full-width second row. Moved children are flagged
 * so the wide case restores just those.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;

namespace lanneren.Core.Compat
{
    /// <summary>
    /// WinUI 3の Grid 2列(左=ボタン, 右=状態テキスト) を、指定幅より狭くなったら
    /// 「左ボタン / 下に状態テキスト」の1列へ自動で畳むアタッチドプロパティ。
    /// Grid に nwa:StackWhenNarrow.Width="幅(DIP)" と書くだけでサイズ変化を監視し切替える。
    /// Visibility でなく Margin/HorizontalAlignment を使うのでスクロール高は揺れない。
    /// </summary>
    public static class StackWhenNarrow
    {
        /// <summary>
        /// Threshold in DIPs; with the default 0 no positive width is below it, so the Grid stays
        /// side by side.
        /// </summary>
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.RegisterAttached("Width", typeof(double),
                typeof(StackWhenNarrow), new PropertyMetadata(0.0, OnWidthChanged));

        /// <summary>
        /// Per-child flag set when a child is pushed into row 1, read to decide which children to
        /// restore.
        /// </summary>
        private static readonly DependencyProperty MovedProperty =
            DependencyProperty.RegisterAttached("Moved", typeof(bool),
                typeof(StackWhenNarrow), new PropertyMetadata(false));

        // 0=未確定 / 1=横並び / 2=縦並び。行Height等の再計算を状態変化(毎フレーム)に連動させない
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(int),
                typeof(StackWhenNarrow), new PropertyMetadata(0));

        public static double GetWidth(DependencyObject o) => (double)o.GetValue(WidthProperty);
        public static void SetWidth(DependencyObject o, double value) => o.SetValue(WidthProperty, value);

        private static void OnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Grid g) return;
            // 多重登録を避けてから登録
            g.SizeChanged -= OnSizeChanged;
            // Removing before adding keeps one handler per Grid even if Width is set many times,
            // since the handler is the same static method.
            g.SizeChanged += OnSizeChanged;
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero width is skipped so a Grid that is not yet measured or is collapsed is not
            // treated as narrow.
            if (sender is not Grid g || e.NewSize.Width <= 0) return;
            double threshold = GetWidth(g);
            // 縦並び化は「要求最小幅」で判定
            bool narrow = e.NewSize.Width < threshold;
            // E.g. threshold 400: width 399.5 gives 2 (stacked), width 400 gives 1.
            int newState = narrow ? 2 : 1;
            // 状態が変わらない限りレイアウト操作を行わない（毎フレームのSizeChangedで
            // 再配置すると新サイズで再レイアウト→新フレームが無限ループするため）
            if ((int)g.GetValue(StateProperty) == newState) return;
            g.SetValue(StateProperty, newState);
            // 行定義は1回だけ確保する
            while (g.RowDefinitions.Count < 2)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // 用途セレクタ列（=Columnが最大の列）
            int usageCol = System.Math.Max(1, g.ColumnDefinitions.Count - 1);

            // usageCol is the last column index but at least 1, e.g. 3 columns give 2, and 0 to 2
            // columns give 1.
            foreach (var child in g.Children.OfType<FrameworkElement>())
            {
                // 狭幅化で一度でも右側へ押し出した子のみ復元する（初回のみ呼出す子は
                // もともと右上に在るので、無条件復元すると右端へポップ移動してしまう）
                bool reposition = narrow ? Grid.GetColumn(child) == usageCol
                                         : (bool)child.GetValue(MovedProperty);
                // Narrow picks children now in usageCol; wide picks only children flagged as
                // moved.
                if (!reposition) continue;
                if (narrow)
                {
                    child.SetValue(MovedProperty, true);
                    Grid.SetColumn(child, 0);
                    // A span of usageCol + 1 covers columns 0 through usageCol, e.g. span 3 when
                    // usageCol is 2.
                    Grid.SetColumnSpan(child, usageCol + 1);
                    Grid.SetRow(child, 1);
                    child.HorizontalAlignment = HorizontalAlignment.Left;
                    // Top margin 10 separates the moved child from row 0; the other sides are
                    // kept.
                    child.Margin = new Thickness(child.Margin.Left, 10, child.Margin.Right, child.Margin.Bottom);
                }
                else
                {
                    child.SetValue(MovedProperty, false);
                    Grid.SetColumn(child, usageCol);
                    Grid.SetColumnSpan(child, 1);
                    Grid.SetRow(child, 0);
                    child.HorizontalAlignment = HorizontalAlignment.Right;
                    // Restoring sets the top margin to 0, not to whatever it was before moving.
                    child.Margin = new Thickness(child.Margin.Left, 0, child.Margin.Right, child.Margin.Bottom);
                }
            }
        }
    }
}
