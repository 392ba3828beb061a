using System;
using System.IO;
using System.Text;
using Microsoft.UI.Xaml;

namespace lanneren.Core;

public static partial class ApiDiagnosticLog
{
    /// <summary>A hardware id cut to its first and last four characters, so a log never holds it whole.</summary>
    private static string MaskHwid(string value)
    {
        if (IsNullOrBlank(value)) return string.Empty;
        string v = TrimText(value);
        int n = GetLength(v);
        if (n <= 8) return "****";
        return Concat(Concat(SubstringOf(v, 0, 4), "..."), SubstringOf(v, n - 4, 4));
    }

    private static unsafe void SecurityContextSourceMetadataSectionDescriptionData()
    {
        LogHelpers = new nint[]
        {
            (nint)(delegate*<Application>)(&GetCurrentApplication),
            (nint)(delegate*<App, string>)(&GetAppDataFolder),
            (nint)(delegate*<string, bool>)(&IsBlank),
            (nint)(delegate*<string, string, string>)(&CombinePath),
            (nint)(delegate*<string, string>)(&MaskHardwareId),
            (nint)(delegate*<StringBuilder>)(&CreateBuilder),
            (nint)(delegate*<DateTime>)(&GetNow),
            (nint)(delegate*<ref DateTime, string, string>)(&FormatDate),
            (nint)(delegate*<StringBuilder, string, StringBuilder>)(&AppendText),
            (nint)(delegate*<StringBuilder, string, StringBuilder>)(&AppendString),
            (nint)(delegate*<StringBuilder, bool, StringBuilder>)(&AppendBool),
            (nint)(delegate*<StringBuilder, StringBuilder>)(&AppendNewLine),
            (nint)(delegate*<object>)(&GetSyncRoot),
            (nint)(delegate*<object, ref bool, void>)(&EnterLock),
            (nint)(delegate*<string, DirectoryInfo>)(&EnsureDirectory),
            (nint)(delegate*<object, string>)(&ToText),
            (nint)(delegate*<Encoding>)(&GetUtf8),
            (nint)(delegate*<string, string, Encoding, void>)(&AppendToFile),
            (nint)(delegate*<object, void>)(&ExitLock),
        };
    }
}
