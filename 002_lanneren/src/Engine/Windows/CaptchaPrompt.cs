/*
 * reads the captcha object from a server json reply, shows its svg image with a four-character
 * code box in a modal dialog, and returns the token with the typed code. AskAsync builds the
 * dialog and SvgAsync turns the image string into an svg source; a failed render only leaves the
 * picture empty. null comes back when there is no captcha object or token, when the dialog ends
 * without "ok", or when the trimmed code is blank.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using WinStorage = global::Windows.Storage;

namespace lanneren.Engine.Windows;

// <summary>
// odpowiedz serwera z polem captcha {token, image}: pokazuje obrazek, pyta
// o kod i oddaje pare (token, kod) albo null, gdy nie ma czego wyslac.
// </summary>
internal static class CaptchaPrompt
{
    private static string L(string key, string fallback) => lanneren.Core.LangExtension.Get(key, fallback);

    public static async Task<(string token, string code)?> AskAsync(JsonElement root, bool wrongBefore)
    {
        // a missing captcha field, or one that is not an object, ends here before any ui is built.
        if (!root.TryGetProperty("captcha", out var c) || c.ValueKind != JsonValueKind.Object)
            return null;

        var token = c.TryGetProperty("token", out var tk) ? tk.GetString() ?? "" : "";
        var image = c.TryGetProperty("image", out var im) ? im.GetString() ?? "" : "";
        // an empty or missing token stops the prompt, while a missing image does not.
        if (token.Length == 0) return null;

        var img = new Image
        {
            Height = 70,
            HorizontalAlignment = HorizontalAlignment.Left,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        };
        var src = await SvgAsync(image);
        if (src != null) img.Source = src;

        var box = new TextBox
        {
            MaxLength = 4,
            PlaceholderText = L("captcha_placeholder", "Kod z obrazka"),
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Text = wrongBefore
                ? L("captcha_wrong", "Zły kod. Spróbuj z nowym obrazkiem.")
                : L("captcha_reports", "Wysyłasz dużo zgłoszeń. Przepisz kod, żeby potwierdzić, że to ty."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources[wrongBefore ? "SwWarnBrush" : "SwMutedBrush"],
        });
        body.Children.Add(img);
        body.Children.Add(box);

        var dlg = new FriendDialogWindow(440, 330);
        dlg.SetIconHeader("\uE72E", L("captcha_title", "Potwierdź"));
        dlg.SetBody(body);
        dlg.AddButton("cancel", L("friends_cancel", "Anuluj"), FriendDialogWindow.Look.Secondary);
        dlg.AddButton("ok", L("captcha_send", "Wyślij"), FriendDialogWindow.Look.Primary, glyph: "\uE724");

        // any result other than "ok" is treated as a cancel.
        if (await dlg.ShowModalAsync() != "ok") return null;

        // null text is guarded and spaces trimmed, so " ab1 " is sent as "ab1".
        var code = (box.Text ?? "").Trim();
        return code.Length == 0 ? null : (token, code);
    }

    // obraz przychodzi jako data-uri base64 albo goly dokument svg;
    // SvgImageSource dostaje go przez InMemoryRandomAccessStream i SetSourceAsync.
    private static async Task<SvgImageSource?> SvgAsync(string image)
    {
        // any exception, such as bad base64 or svg the source rejects, gives null instead of
        // failing the dialog.
        try
        {
            var svg = image;
            const string prefix = "data:image/svg+xml;base64,";
            // the prefix is matched ignoring case; anything else is taken as raw svg text.
            if (image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                svg = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(image[prefix.Length..]));

            if (!svg.Contains("<svg", StringComparison.OrdinalIgnoreCase)) return null;

            var src = new SvgImageSource();
            var mem = new WinStorage.Streams.InMemoryRandomAccessStream();
            using (var w = new WinStorage.Streams.DataWriter(mem))
            {
                w.UnicodeEncoding = WinStorage.Streams.UnicodeEncoding.Utf8;
                w.WriteString(svg);
                await w.StoreAsync();
                // detaching keeps mem open, since disposing the writer would otherwise close it.
                w.DetachStream();
            }
            // writing left the position at the end, so the stream is rewound before loading.
            mem.Seek(0);
            await src.SetSourceAsync(mem);
            return src;
        }
        catch { return null; }
    }
}
