using System.IO;
using Microsoft.Win32;

namespace lanneren.Core;

// lanneren:// links and direct download URLs: parsing, the pending link of a cold start, the
// hand-off to a running instance (a file beside the pipe message) and the events the shell handles.
internal static partial class DeepLink
{
    /// <summary>A page link to open; raised at once when the shell listens, else kept in Pending.</summary>
    public static event Action<string> Requested
    {
        add => routeHandler += value;
        remove => routeHandler -= value;
    }

    /// <summary>A download URL for the in-app browser; kept in PendingUrl while nobody listens.</summary>
    public static event Action<string> UrlRequested
    {
        add => urlHandler += value;
        remove => urlHandler -= value;
    }

    /// <summary>Minimizes the main window after a tool link was handled (set by the window).</summary>
    public static Action MinimizeHostWindow;

    /// <summary>The page route from the command line or an early link; null when none.</summary>
    public static string Pending
    {
        get => pendingRoute;
        set => pendingRoute = value;
    }

    /// <summary>The download URL from the command line or an early link; null when none.</summary>
    public static string PendingUrl
    {
        get => pendingUrl;
        set => pendingUrl = value;
    }

    private static string HandoffPath => Path.Combine(AppPaths.Temp, "deeplink-route.txt");
    private static string UrlHandoffPath => Path.Combine(AppPaths.Temp, "deeplink-url.txt");

    /// <summary>
    /// Route text in canonical form: trimmed, lower case, no surrounding slashes, no query or
    /// fragment. Null when nothing is left or a character other than a-z, 0-9, '-', '_', '/' or
    /// '.' appears. A card pid after the page keeps its form.
    /// </summary>
    public static string Normalize(string route)
    {
        if (string.IsNullOrWhiteSpace(route)) return null;
        string r = route.Trim();
        int cut = r.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0) r = r[..cut];
        r = r.Trim('/').ToLowerInvariant();
        if (r.Length == 0) return null;
        foreach (char c in r)
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '/' or '.')) return null;
        return r;
    }

    /// <summary>"lanneren://page[/more]" (any case) gives the normalized route; other text null.</summary>
    public static string Parse(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg)) return null;
        string prefix = Scheme + "://";
        string a = arg.Trim().Trim('"');
        if (!a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return Normalize(a[prefix.Length..]);
    }

    /// <summary>An absolute http or https URL, trimmed; null for anything else.</summary>
    public static string CleanUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string s = raw.Trim().Trim('"').Trim();
        if (!Uri.TryCreate(s, UriKind.Absolute, out Uri uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        return uri.AbsoluteUri;
    }

    /// <summary>The page part of a route: the text before the first '/'.</summary>
    public static string PageOf(string route)
    {
        if (string.IsNullOrEmpty(route)) return "";
        int slash = route.IndexOf('/');
        return slash < 0 ? route : route[..slash];
    }

    /// <summary>The friend-card pid after the page ("friends/&lt;pid&gt;"); null when there is none.</summary>
    public static string CardPidOf(string route)
    {
        if (string.IsNullOrEmpty(route)) return null;
        int slash = route.IndexOf('/');
        if (slash < 0) return null;
        var m = Pid.Match(route[(slash + 1)..]);
        return m.Success ? m.Value : null;
    }

    public static bool IsTool(string route) =>
        route != null && route.StartsWith("tools/", StringComparison.Ordinal);

    /// <summary>A tool opens its own window, so the main window goes back down after it.</summary>
    public static bool ShouldMinimizeAfterHandle(string route) => IsTool(route);

    /// <summary>"open:&lt;route&gt;" from the instance pipe gives the normalized route.</summary>
    public static bool TryFromPipeOp(string op, out string route)
    {
        route = null;
        if (op == null || !op.StartsWith("open:", StringComparison.OrdinalIgnoreCase)) return false;
        route = Normalize(op[5..]);
        return route != null;
    }

    public static void Raise(string route)
    {
        if (string.IsNullOrEmpty(route)) return;
        var handler = routeHandler;
        if (handler == null) pendingRoute = route;
        else handler(route);
    }

    public static void RaiseUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        var handler = urlHandler;
        if (handler == null) pendingUrl = url;
        else handler(url);
    }

    /// <summary>Hands back the pending page route once and clears it.</summary>
    public static string Consume()
    {
        string route = pendingRoute;
        pendingRoute = null;
        return route;
    }

    public static void WriteHandoff(string route) => WriteFile(HandoffPath, route);
    public static void WriteUrlHandoff(string url) => WriteFile(UrlHandoffPath, url);

    /// <summary>The route a second instance left for this one, once; null when none.</summary>
    public static string ConsumeHandoff() => Normalize(ReadAndDelete(HandoffPath));

    public static string ConsumeUrlHandoff() => CleanUrl(ReadAndDelete(UrlHandoffPath));

    /// <summary>Registers lanneren:// for the current user (HKCU\Software\Classes) to this exe.</summary>
    public static void RegisterForCurrentUser()
    {
        try
        {
            string exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:LanneRen");
            key.SetValue("URL Protocol", "");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch (Exception ex)
        {
            LiveTraceLog.Log("deeplink", "register failed: " + ex.GetType().Name);
        }
    }

    private static void WriteFile(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text ?? "");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string ReadAndDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
