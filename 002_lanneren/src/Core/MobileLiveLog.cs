/*
 * Tracks connected phones and keeps a short activity log for the mobile WebSocket server, for
 * display in the UI. Connection events arrive from Fleck sockets. They are keyed by connection id,
 * turned into MobilePhoneRow entries held in both ByKey and the bound Phones collection, and
 * logged as MobileLogRow entries in Logs, newest first. Every change to these collections goes
 * through OnUi, which runs it under the Sync lock, on the UI thread when possible. Logs keeps at
 * most 80 rows, and each row can also be appended in the background to a daily text file. Settings
 * flags on App control deep operation logging and file output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace lanneren.Core;

/// <summary>
/// Bindable row for one connected phone. Setting any input property recomputes the display text
/// through Refresh.
/// </summary>
public sealed class MobilePhoneRow : System.ComponentModel.INotifyPropertyChanged
{
    private string _name = "";
    private string _model = "";
    private string _ip = "";
    private string _os = "";
    private bool _authed;
    private string _title = "";
    private string _subtitle = "";
    private string _badge = "";

    public string Key { get; init; } = "";

    public string Name
    {
        get => _name;
        set { if (_name == value) return; _name = value; Refresh(); }
    }

    public string Model
    {
        get => _model;
        set { if (_model == value) return; _model = value; Refresh(); }
    }

    public string Ip
    {
        get => _ip;
        set { if (_ip == value) return; _ip = value; Refresh(); }
    }

    public string Os
    {
        get => _os;
        set { if (_os == value) return; _os = value; Refresh(); }
    }

    public bool Authed
    {
        get => _authed;
        set { if (_authed == value) return; _authed = value; Refresh(); }
    }

    public string Title
    {
        get => _title;
        private set { if (_title == value) return; _title = value; OnChanged(); }
    }

    public string Subtitle
    {
        get => _subtitle;
        private set { if (_subtitle == value) return; _subtitle = value; OnChanged(); }
    }

    public string Badge
    {
        get => _badge;
        private set { if (_badge == value) return; _badge = value; OnChanged(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        var title = !string.IsNullOrWhiteSpace(Name) ? Name
            : !string.IsNullOrWhiteSpace(Model) ? Model
            : lang.mobile_phone_fallback;
        Title = title;
        var ip = string.IsNullOrWhiteSpace(Ip) ? "?" : Ip;
        var os = string.IsNullOrWhiteSpace(Os) ? "" : " · " + Os;
        Subtitle = ip + os;
        Badge = Authed ? lang.mobile_phones_ok : lang.mobile_phones_waiting;
        OnChanged(nameof(Name));
        OnChanged(nameof(Model));
        OnChanged(nameof(Ip));
        OnChanged(nameof(Authed));
    }

    private void OnChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>
/// Immutable log entry. Kind is "info", "op" or "err", and TitlePaint colours the title.
/// </summary>
public sealed class MobileLogRow
{
    public string Time { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Kind { get; init; } = "";
    public Brush? TitlePaint { get; init; }
}

/// <summary>
/// Name, model and IP looked up for a socket, used to label messages about that phone.
/// </summary>
public sealed class MobilePhoneHint
{
    public string Name { get; init; } = "";
    public string Model { get; init; } = "";
    public string Ip { get; init; } = "";

    public string Headline
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name)) return Name;
            if (!string.IsNullOrWhiteSpace(Model)) return Model;
            return "";
        }
    }

    /// <summary>
    /// Adds Model only when both Name and Model are set and differ after trimming and ignoring
    /// case. Adds the IP unless it is empty or "?", and a screen count when screens is above zero.
    /// Parts are joined with "  ·  ". Example: Name "Pixel" with Model "pixel " omits the model.
    /// </summary>
    public string Meta(int screens)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Model)
            && !string.Equals(Name.Trim(), Model.Trim(), StringComparison.OrdinalIgnoreCase))
            parts.Add(Model);
        if (!string.IsNullOrWhiteSpace(Ip) && Ip != "?")
            parts.Add(Ip);
        if (screens > 0)
            parts.Add(string.Format(lang.mobile_shot_toast_screens, screens));
        return string.Join("  ·  ", parts);
    }
}

internal static class MobileLiveLog
{
    /// <summary>
    /// Upper bound on Logs. Older rows are dropped from the end.
    /// </summary>
    private const int MaxLines = 80;
    /// <summary>
    /// Guards ByKey and the two collections. FileSync separately orders file appends made from
    /// background tasks.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly object FileSync = new();
    private static readonly Dictionary<string, MobilePhoneRow> ByKey = new();

    public static ObservableCollection<MobilePhoneRow> Phones { get; } = new();
    public static ObservableCollection<MobileLogRow> Logs { get; } = new();

    public static string LastError { get; private set; } = "";

    public static string Folder => System.IO.Path.Combine(AppPaths.Data, "mobile-logs");

    /// <summary>
    /// Any exception while reading App, for example when no Application exists, counts as disabled.
    /// </summary>
    public static bool DeepEnabled { get { try { return Application.Current is App a && a.MobileDeepLogs; } catch { return false; } } }

    public static bool FileEnabled { get { try { return Application.Current is App a && a.MobileLogToFile; } catch { return false; } } }

    /// <summary>
    /// Uses the connection id in 32-digit "N" form. If the id is empty or reading it throws, it
    /// falls back to the socket's hash code, and a null socket gives "?".
    /// </summary>
    public static string SocketKey(Fleck.IWebSocketConnection? socket)
    {
        try
        {
            var g = socket?.ConnectionInfo?.Id ?? Guid.Empty;
            if (g != Guid.Empty) return g.ToString("N");
        }
        catch
        {
            // ignored
        }

        return socket?.GetHashCode().ToString() ?? "?";
    }

    public static string ClientIp(Fleck.IWebSocketConnection? socket)
    {
        var raw = socket?.ConnectionInfo?.ClientIpAddress ?? "";
        return MobileShotSettings.DisplayIp(raw);
    }

    /// <summary>
    /// Looks up the row by socket key first. If that fails, it takes the first row whose IP matches
    /// case-insensitively. Otherwise the hint carries only the IP. The lookup runs on the caller's
    /// thread under Sync.
    /// </summary>
    public static MobilePhoneHint HintFor(Fleck.IWebSocketConnection? socket)
    {
        var ip = ClientIp(socket);
        var key = SocketKey(socket);
        lock (Sync)
        {
            if (ByKey.TryGetValue(key, out var ph) && ph != null)
                return FromRow(ph, ip);
            foreach (var row in ByKey.Values)
            {
                if (row == null) continue;
                if (!string.IsNullOrWhiteSpace(ip)
                    && string.Equals(row.Ip, ip, StringComparison.OrdinalIgnoreCase))
                    return FromRow(row, ip);
            }
        }

        return new MobilePhoneHint { Name = "", Model = "", Ip = ip };
    }

    /// <summary>
    /// Prefers the IP stored on the row and uses the socket's IP only when the row has none.
    /// </summary>
    private static MobilePhoneHint FromRow(MobilePhoneRow row, string ip) =>
        new()
        {
            Name = row.Name ?? "",
            Model = row.Model ?? "",
            Ip = string.IsNullOrWhiteSpace(row.Ip) ? ip : row.Ip,
        };

    /// <summary>
    /// Trims, drops control characters, stops once max characters are kept, then trims again.
    /// Whitespace-only or null input gives "". Example: "  My\tPhone  " gives "MyPhone", and with
    /// max 3 it gives "MyP".
    /// </summary>
    public static string Sanitize(string? raw, int max = 32)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder();
        var t = raw.Trim();
        for (var i = 0; i < t.Length; i++)
        {
            var ch = t[i];
            if (char.IsControl(ch)) continue;
            sb.Append(ch);
            if (sb.Length >= max) break;
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Key and IP are read on the calling thread before the UI work is queued, so the closure
    /// captures plain strings.
    /// </summary>
    public static void PhoneOpened(Fleck.IWebSocketConnection? socket, bool authed)
    {
        var key = SocketKey(socket);
        var ip = ClientIp(socket);
        OnUi(() =>
        {
            var row = FindOrAdd(key);
            row.Ip = ip;
            row.Authed = authed;
            Note(lang.mobile_log_connected, ip, deep: false);
        });
    }

    /// <summary>
    /// With logPin false the phone is still marked authed, but no log line is written.
    /// </summary>
    public static void PhoneAuthed(Fleck.IWebSocketConnection? socket, bool logPin = true)
    {
        var key = SocketKey(socket);
        var ip = ClientIp(socket);
        OnUi(() =>
        {
            var row = FindOrAdd(key);
            row.Ip = ip;
            row.Authed = true;
            if (logPin) Note(lang.mobile_log_pin_ok, LabelOf(row), deep: false);
        });
    }

    public static void PhonePinBad(Fleck.IWebSocketConnection? socket)
    {
        var ip = ClientIp(socket);
        OnUi(() => Note(lang.mobile_log_pin_bad, ip, deep: false));
    }

    /// <summary>
    /// Name, model and OS are cut to 32, 48 and 12 characters. The changed flag is computed before
    /// assignment, so re-sending identical identity adds no log line. The phone is always marked
    /// authed.
    /// </summary>
    public static void SetPhoneIdentity(Fleck.IWebSocketConnection? socket, string? name, string? model, string? os)
    {
        var key = SocketKey(socket);
        var ip = ClientIp(socket);
        var cleanName = Sanitize(name);
        var cleanModel = Sanitize(model, 48);
        var cleanOs = Sanitize(os, 12);
        OnUi(() =>
        {
            var row = FindOrAdd(key);
            row.Ip = ip;
            var changed = row.Name != cleanName || row.Model != cleanModel || row.Os != cleanOs;
            row.Name = cleanName;
            row.Model = cleanModel;
            row.Os = cleanOs;
            row.Authed = true;
            if (!changed) return;
            var label = LabelOf(row);
            Note(lang.mobile_log_named, label + " · " + ip, deep: false);
        });
    }

    /// <summary>
    /// The label is taken before the row is removed. With no row, the message falls back to the
    /// socket's IP. The row leaves Phones only when its key was found in ByKey.
    /// </summary>
    public static void PhoneClosed(Fleck.IWebSocketConnection? socket)
    {
        var key = SocketKey(socket);
        OnUi(() =>
        {
            MobilePhoneRow? row = null;
            if (ByKey.TryGetValue(key, out var mph)) row = mph;
            var ip = row == null ? ClientIp(socket) : LabelOf(row) + " · " + row.Ip;
            if (ByKey.Remove(key) && row != null) Phones.Remove(row);
            Note(lang.mobile_log_disconnected, ip, deep: false);
        });
    }

    public static void ClearPhones() =>
        OnUi(() =>
        {
            ByKey.Clear();
            Phones.Clear();
        });

    public static void ServerOn() =>
        OnUi(() => Note(lang.mobile_log_server_on, "", deep: false));

    /// <summary>
    /// Shutting down forgets all phones, so reconnecting sockets start with fresh rows.
    /// </summary>
    public static void ServerOff() =>
        OnUi(() =>
        {
            ByKey.Clear();
            Phones.Clear();
            Note(lang.mobile_log_server_off, "", deep: false);
        });

    /// <summary>
    /// Runs only when deep logging is on and the pair is not filtered by IsNoisy. For SWAPI the
    /// operation name becomes the title. SWAPI and PASSWORD get an empty detail, so the value
    /// passed with PASSWORD is not logged.
    /// </summary>
    public static void NoteOp(string function, string opOrValue)
    {
        if (!DeepEnabled) return;
        if (IsNoisy(function, opOrValue)) return;
        var title = function == "SWAPI" ? opOrValue : function;
        var detail = function is "SWAPI" or "PASSWORD" ? "" : Sanitize(opOrValue, 24);
        OnUi(() => Note(title, detail, deep: true, kind: "op"));
    }

    public static void ClearLastError() => LastError = "";

    public static void NoteInfo(string title, string detail) =>
        OnUi(() => Note(title ?? "", detail ?? "", deep: false));

    /// <summary>
    /// LastError is set immediately on the calling thread, while the log row is queued. Example:
    /// title "" and detail " timeout " give LastError "error - timeout" and a row titled "ERR
    /// error".
    /// </summary>
    public static void NoteError(string title, string detail)
    {
        var t = string.IsNullOrWhiteSpace(title) ? "error" : title.Trim();
        var d = (detail ?? "").Trim();
        LastError = string.IsNullOrEmpty(d) ? t : t + " - " + d;
        OnUi(() => Note("ERR  " + t, d, deep: false, kind: "err"));
    }

    /// <summary>
    /// Ping, hello and empty actions are dropped even when deep logging is on.
    /// </summary>
    public static void NoteHttp(string action, string ip)
    {
        if (!DeepEnabled) return;
        if (string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "hello", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(action))
            return;
        OnUi(() => Note("HTTP " + Sanitize(action, 20), MobileShotSettings.DisplayIp(ip), deep: true, kind: "op"));
    }

    public static void ClearLogs() => OnUi(() => Logs.Clear());

    /// <summary>
    /// Creates the folder if needed and opens it through the shell. Any failure is ignored.
    /// </summary>
    public static void OpenFolder()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Folder,
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Must run inside OnUi, because it mutates ByKey and Phones. New rows go to the top of Phones
    /// and are refreshed first so their title and badge are filled in.
    /// </summary>
    private static MobilePhoneRow FindOrAdd(string key)
    {
        if (ByKey.TryGetValue(key, out var row)) return row;
        row = new MobilePhoneRow { Key = key };
        row.Refresh();
        ByKey[key] = row;
        Phones.Insert(0, row);
        return row;
    }

    private static string LabelOf(MobilePhoneRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.Name)) return row.Name;
        if (!string.IsNullOrWhiteSpace(row.Model)) return row.Model;
        return row.Ip;
    }

    /// <summary>
    /// Deep notes are dropped when deep logging is off. Kind defaults to "info", so the deep/op
    /// fallback applies only when null is passed explicitly. Rows are inserted newest first, and
    /// the tail is trimmed to MaxLines before the file append.
    /// </summary>
    private static void Note(string title, string detail, bool deep, string kind = "info")
    {
        if (deep && !DeepEnabled) return;
        var type = kind ?? (deep ? "op" : "info");
        var row = new MobileLogRow
        {
            Time = DateTime.Now.ToString("HH:mm:ss"),
            Title = title ?? "",
            Detail = detail ?? "",
            Kind = type,
            TitlePaint = type == "err"
                ? new SolidColorBrush(Color.FromArgb(255, 232, 120, 90))
                : new SolidColorBrush(Color.FromArgb(255, 216, 216, 216)),
        };
        Logs.Insert(0, row);
        while (Logs.Count > MaxLines)
            Logs.RemoveAt(Logs.Count - 1);
        AppendFile(row);
    }

    /// <summary>
    /// Writes "time  title  detail" to a file named after the local date at write time, on a
    /// background task. FileSync keeps concurrent appends from interleaving. Errors are swallowed.
    /// </summary>
    private static void AppendFile(MobileLogRow row)
    {
        if (!FileEnabled) return;
        var line = row.Time + "  " + row.Title + (string.IsNullOrEmpty(row.Detail) ? "" : "  " + row.Detail);
        Task.Run(() =>
        {
            try
            {
                lock (FileSync)
                {
                    System.IO.Directory.CreateDirectory(Folder);
                    var path = System.IO.Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                    System.IO.File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // ignored
            }
        });
    }

    /// <summary>
    /// Filters frequent polling traffic: some whole functions, the values check, getlist and update
    /// for any function, and a fixed set of SWAPI operations.
    /// </summary>
    private static bool IsNoisy(string function, string opOrValue)
    {
        if (function is "PC_USAGE_DATA_UPDATE" or "PC_USAGE_DATA_UPDATE_V2" or "GET" or "License") return true;
        if (string.Equals(opOrValue, "check", StringComparison.OrdinalIgnoreCase)
            || string.Equals(opOrValue, "getlist", StringComparison.OrdinalIgnoreCase)
            || string.Equals(opOrValue, "update", StringComparison.OrdinalIgnoreCase)) return true;
        if (function == "SWAPI"
            && opOrValue is "hello" or "sensors" or "ping" or "sensors.get" or "mic.level" or "feat.state"
                or "opt.state" or "macro.list" or "media.hello")
            return true;
        return false;
    }

    /// <summary>
    /// When UiDispatcher.CheckAccess() is true the action runs inline, and otherwise it is queued
    /// with BeginInvoke. In both cases it holds Sync. If dispatching throws, the action runs on the
    /// current thread under Sync, and any further exception is ignored.
    /// </summary>
    private static void OnUi(Action action)
    {
        try
        {
            if (UiDispatcher.CheckAccess())
            {
                lock (Sync)
                    action();
                return;
            }

            UiDispatcher.BeginInvoke(() =>
            {
                lock (Sync)
                    action();
            });
        }
        catch
        {
            try
            {
                lock (Sync)
                    action();
            }
            catch
            {
                // ignored
            }
        }
    }
}
