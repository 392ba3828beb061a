/*
 * Keeps a per-ticket record of the last message id the user has seen, plus an in-memory unread
 * flag, and shows a Windows toast for a new ticket answer. The record lives in "support-seen.txt"
 * under AppPaths.Data. Load reads it once into the cached _seen map and the _told set, and Save
 * rewrites the whole file from both. MarkSeen and IsSeen go through the same lock. Changed fires
 * only when the unread flag actually flips.
 */
using System.Collections.Generic;
using System.IO;
using lanneren.Core;

namespace lanneren.Services;

public static class SupportInbox
{
    public static event System.Action? Changed;

    public static bool HasUnread { get; private set; }

    public static void MarkSeen(string ticketId, string messageId)
    {
        // Blank ids are ignored here, and IsSeen reports them as seen, so a message without ids
        // never counts as unread.
        if (string.IsNullOrWhiteSpace(ticketId) || string.IsNullOrWhiteSpace(messageId)) return;
        // Load, update and Save run under one lock, so concurrent calls cannot interleave changes
        // to the cache or the file.
        lock (Gate)
        {
            var map = Load();
            map[ticketId] = messageId;
            Save(map);
        }
        if (HasUnread)
        {
            HasUnread = false;
            Changed?.Invoke();
        }
    }

    public static bool IsSeen(string ticketId, string messageId)
    {
        if (string.IsNullOrWhiteSpace(ticketId) || string.IsNullOrWhiteSpace(messageId)) return true;
        // Seen means the stored id for the ticket matches exactly (ordinal); a newer message id on
        // the same ticket reads as unseen.
        lock (Gate) return Load().TryGetValue(ticketId, out var seen)
            && string.Equals(seen, messageId, System.StringComparison.Ordinal);
    }

    public static void SetUnread(bool unread)
    {
        if (HasUnread == unread) return;
        HasUnread = unread;
        Changed?.Invoke();
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Each entry is "ticketId:messageId"; it is loaded from the file and written back on every
    /// Save.
    /// </summary>
    private static readonly HashSet<string> _told = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Null until the first Load; after that the cache is used and the file is not read again.
    /// </summary>
    private static Dictionary<string, string>? _seen;

    private static Dictionary<string, string> Load()
    {
        if (_seen != null) return _seen;
        _seen = new Dictionary<string, string>(System.StringComparer.Ordinal);
        try
        {
            string path = Path.Combine(AppPaths.Data, "support-seen.txt");
            if (!File.Exists(path)) return _seen;
            foreach (string line in File.ReadAllLines(path))
            {
                string entry = line.Trim();
                // Each line is "kind id msg"; for "seen T1 M9" this gives kind "seen", id "T1",
                // msg "M9". A line whose kind is shorter than two characters, or that lacks either
                // space, is skipped.
                int sp = entry.IndexOf(' ');
                if (sp < 2) continue;
                string kind = entry[..sp];
                string rest = entry[(sp + 1)..];
                int sp2 = rest.IndexOf(' ');
                if (sp2 < 1) continue;
                string id = rest[..sp2];
                string msg = rest[(sp2 + 1)..];
                // Lines of any other kind are dropped. A read failure is swallowed, and the cache
                // keeps the lines parsed before it.
                if (kind == "told") _told.Add(id + ":" + msg);
                else if (kind == "seen") _seen[id] = msg;
            }
        }
        catch { }
        return _seen;
    }

    private static void Save(Dictionary<string, string> map)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            var lines = new List<string>();
            foreach (var kv in map) lines.Add("seen " + kv.Key + " " + kv.Value);
            foreach (string told in _told)
            {
                int sep = told.IndexOf(':');
                // Splitting at the first colon rebuilds the id and message joined in Load.
                if (sep > 0) lines.Add("told " + told[..sep] + " " + told[(sep + 1)..]);
            }
            File.WriteAllLines(Path.Combine(AppPaths.Data, "support-seen.txt"), lines);
        }
        catch { }
    }
}

// Native Windows toast for a fresh ticket answer, built from XML directly.
internal static class SupportToast
{
    internal static void Show(string code, string subject)
    {
        try
        {
            string title = "Support";
            string body = string.IsNullOrWhiteSpace(code)
                ? "Nowa odpowiedź w sprawie."
                : ("Odpowiedź w sprawie " + code);
            if (!string.IsNullOrWhiteSpace(subject)) body += " - " + subject;

            var doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(
                "<toast duration=\"short\">" +
                "<visual><binding template=\"ToastGeneric\"><text></text><text></text></binding></visual>" +
                "<audio silent=\"true\" /></toast>");
            var texts = doc.GetElementsByTagName("text");
            if (texts.Length >= 2)
            {
                texts.Item(0).AppendChild(doc.CreateTextNode(title));
                texts.Item(1).AppendChild(doc.CreateTextNode(body));
            }
            var toast = new Windows.UI.Notifications.ToastNotification(doc);
            Windows.UI.Notifications.ToastNotificationManager
                .CreateToastNotifier("MelteRa.LanneRen")
                .Show(toast);
        }
        catch { }
    }
}
