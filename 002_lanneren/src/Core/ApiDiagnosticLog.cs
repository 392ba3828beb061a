/*
 * Wraps each basic step of writing a log entry in its own small static method: finding the app,
 * building paths and text, taking a monitor lock, creating the folder and appending UTF-8 text.
 * Some of these methods are then stored as unmanaged function pointers in nint tables.
 * InitEntryPoints fills InitHelpers, and its first slot fills StringHelpers. Each table stays null
 * until the method that fills it has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.UI.Xaml;

namespace lanneren.Core;

/// <summary>
/// Appends diagnostic entries to a log file under the app data folder.
/// Hardware ids are masked before they are written.
/// </summary>
public static partial class ApiDiagnosticLog
{
    /// <summary>
    /// Shared monitor for writes to the log file, so that concurrent entries do not interleave.
    /// GetSyncRoot returns this same instance.
    /// </summary>
    private static readonly object Sync = new object();
    private static DateTime LastEntryTime;
    private static nint[] LogHelpers;
    private static nint[] StringHelpers;
    private static nint[] InitHelpers;

    private static Application GetCurrentApplication() => Application.Current;

    /// <summary>
    /// The caller has to cast Application.Current from GetCurrentApplication to App before calling
    /// this.
    /// </summary>
    private static string GetAppDataFolder(App app) => app.mainfolderofappdata;

    private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);

    private static string CombinePath(string first, string second) => Path.Combine(first, second);

    private static string MaskHardwareId(string value) => MaskHwid(value);

    private static StringBuilder CreateBuilder() => new StringBuilder();

    private static DateTime GetNow() => DateTime.Now;

    private static string FormatDate(ref DateTime value, string format) => value.ToString(format);

    private static StringBuilder AppendText(StringBuilder builder, string text) => builder.Append(text);

    private static StringBuilder AppendString(StringBuilder builder, string text) => builder.Append(text);

    private static StringBuilder AppendBool(StringBuilder builder, bool value) => builder.Append(value);

    private static StringBuilder AppendNewLine(StringBuilder builder) => builder.AppendLine();

    private static object GetSyncRoot() => Sync;

    /// <summary>
    /// Monitor.Enter sets lockTaken only once the lock is held. ExitLock should follow only when it
    /// is true, or Monitor.Exit throws.
    /// </summary>
    private static void EnterLock(object lockObject, ref bool lockTaken) => Monitor.Enter(lockObject, ref lockTaken);

    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder already exists. It has to run before
    /// AppendToFile, because File.AppendAllText creates a missing file but not a missing folder.
    /// </summary>
    private static DirectoryInfo EnsureDirectory(string path) => Directory.CreateDirectory(path);

    private static string ToText(object value) => value.ToString();

    private static Encoding GetUtf8() => Encoding.UTF8;

    private static void AppendToFile(string path, string contents, Encoding encoding) => File.AppendAllText(path, contents, encoding);

    private static void ExitLock(object lockObject) => Monitor.Exit(lockObject);

    private static bool IsNullOrBlank(string value) => string.IsNullOrWhiteSpace(value);

    private static string TrimText(string value) => value.Trim();

    private static int GetLength(string value) => value.Length;

    /// <summary>
    /// Throws if start plus length goes past the end of the string.
    /// </summary>
    private static string SubstringOf(string value, int start, int length) => value.Substring(start, length);

    private static string Concat(string first, string second) => first + second;

    private static unsafe void InitStringHelpers()
    {
        // The slot order is fixed. A caller must cast each slot back to the exact signature it was
        // stored with, e.g. slot 3 as delegate*<string, int, int, string>.
        StringHelpers = new nint[5];
        StringHelpers[0] = (nint)(delegate*<string, bool>)(&IsNullOrBlank);
        StringHelpers[1] = (nint)(delegate*<string, string>)(&TrimText);
        StringHelpers[2] = (nint)(delegate*<string, int>)(&GetLength);
        StringHelpers[3] = (nint)(delegate*<string, int, int, string>)(&SubstringOf);
        StringHelpers[4] = (nint)(delegate*<string, string, string>)(&Concat);
    }

    private static void RegisterStringHelpers() => InitStringHelpers();

    private static void RegisterLogHelpers() => SecurityContextSourceMetadataSectionDescriptionData();

    private static object CreateLockObject() => new object();

    private static unsafe void InitEntryPoints()
    {
        // Slot 0 runs InitStringHelpers, so StringHelpers is null until that slot has been
        // invoked.
        InitHelpers = new nint[3];
        InitHelpers[0] = (nint)(delegate*<void>)(&RegisterStringHelpers);
        InitHelpers[1] = (nint)(delegate*<void>)(&RegisterLogHelpers);
        InitHelpers[2] = (nint)(delegate*<object>)(&CreateLockObject);
    }
}
