/*
 * Helpers for RequestsView: reading one cleaned field from split text, and testing whether a card
 * is the detail card.
 */
namespace lanneren.Views {
    public sealed partial class RequestsView : Microsoft.UI.Xaml.Controls.UserControl {
        // 取分隔后的第 i 段，去掉引号与首尾空白；越界时返回空串
        private static string Field(string[] parts, int i) {
            if (parts.Length <= i) return string.Empty;
            return parts[i].Replace("\"", "").Trim();
        }

        /// <summary>
        /// Compares Id only, so any card sharing the detail's Id counts.
        /// </summary>
        private bool IsDetail(lanneren.Engine.Windows.RequestCard x) => x.Id == _detail.Id;
    }
}
