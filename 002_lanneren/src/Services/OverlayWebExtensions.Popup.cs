using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace lanneren.Services;

// An installed extension's pop-up page, shown in its own view on the browser's shared profile
// (the extension only runs there).
internal static partial class OverlayWebExtensions
{
    internal sealed class Instance
    {
        public string Id = "", Name = "";

        /// <summary>Opens the extension's pop-up page; throws when it has none or the engine cannot start.</summary>
        public async Task<Popup> OpenPopupAsync()
        {
            var url = PageUrl(Id, false) ?? throw new InvalidOperationException("no pop-up page");
            var view = new WebView2 { Width = Popup.DefaultWidth, Height = Popup.DefaultHeight };
            try
            {
                await view.EnsureCoreWebView2Async(await lanneren.Views.OverlayWebCard.SharedEnvironment());
                view.CoreWebView2.Navigate(url);
            }
            catch { view.Close(); throw; }
            return new Popup(view);
        }
    }

    internal sealed class Popup : IDisposable
    {
        public const double DefaultWidth = 400, DefaultHeight = 520;

        public Popup(WebView2 view) => View = view;

        public WebView2 View { get; }
        public double Width => View.Width;
        public double Height => View.Height;

        public void Dispose() { try { View.Close(); } catch { } }
    }

    /// <summary>The extensions installed in the browser (those being removed left out).</summary>
    public static List<Instance> Instances() =>
        OverlayWebPrefs.Extensions().Where(e => !e.Removing && e.Id.Length > 0).Select(e => new Instance { Id = e.Id, Name = e.Name }).ToList();
}
