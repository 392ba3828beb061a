using Windows.ApplicationModel.DataTransfer;

namespace lanneren.Services
{
    /// <summary>
    /// The clipboard around a G-Config run: a run may copy config text (startup commands ...) to
    /// the clipboard; the page reads it before, puts the user's text back after, and clears what
    /// the app itself left there.
    /// </summary>
    public static class UiClipboardCapture
    {
        private static string? _lastSetByApp;

        /// <summary>The clipboard's text, or null when it holds none or cannot be read.</summary>
        public static async Task<string?> TryGetClipboardTextAsync()
        {
            try
            {
                var content = Clipboard.GetContent();
                return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : null;
            }
            catch { return null; }
        }

        public static Task TrySetClipboardTextAsync(string? text)
        {
            try
            {
                var package = new DataPackage();
                package.SetText(text ?? "");
                Clipboard.SetContent(package);
                _lastSetByApp = text ?? "";
            }
            catch { }
            return Task.CompletedTask;
        }

        /// <summary>Clears the clipboard when it still holds the text the app put there last.</summary>
        public static async Task ClearAppContent()
        {
            if (_lastSetByApp == null) return;
            if (await TryGetClipboardTextAsync().ConfigureAwait(false) == _lastSetByApp)
            {
                try { Clipboard.Clear(); } catch { }
            }
            _lastSetByApp = null;
        }
    }

    /// <summary>Which game and G-Config action are running now (null between runs).</summary>
    public static class SwConfigStaging
    {
        public static string? CurrentGameId { get; set; }
        public static string? CurrentConfigAction { get; set; }
    }

    public static class GameConfigPostUpdateClearService
    {
        /// <summary>
        /// After a run that is not optimize/config: the text the run left on the clipboard is
        /// noise; the user's own text from before the run is what goes back.
        /// </summary>
        public static Task<string?> SanitizeClipboardSessionNoiseAsync(string now, string before)
            => Task.FromResult<string?>(before);
    }
}
