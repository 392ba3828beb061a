/*
 * Refreshes the UI from the store whenever a related window closes or raises an event, and offers
 * shortcuts to app brush resources and localized text by key.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV : UserControl
    {
        /// <summary>
        /// Both handlers ignore sender and arguments, so every subscribed event triggers the same
        /// refresh.
        /// </summary>
        private void OnRelatedWindowClosed(object sender, WindowEventArgs e) => RefreshProUiFromStore();
        private void OnRelatedWindowEvent(object sender, WindowEventArgs e) => RefreshProUiFromStore();
        /// <summary>
        /// The direct cast throws if the resource under this key is not a Brush.
        /// </summary>
        internal static Microsoft.UI.Xaml.Media.Brush Srbrush(string k) => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[k];
        internal static string LangText(string k) => global::lanneren.Core.LangExtension.Get(k, null);
    }
}
