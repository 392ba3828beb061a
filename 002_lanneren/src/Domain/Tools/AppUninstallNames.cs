using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace lanneren.Domain.Tools;

/// <summary>
/// The static constructor of AppUninstallNames: the patterns and word lists that turn an uninstall
/// entry's display name and publisher into search words for leftovers.
/// </summary>
internal static partial class AppUninstallNames
{
    static AppUninstallNames()
    {
        // "(x64)", "[Beta]" and the like.
        Parens = new Regex(@"\s*[\(\[][^\)\]]*[\)\]]", RegexOptions.Compiled);
        // "1.2", "v10.0.3", "2024.1 build 77".
        Versions = new Regex(@"\b(v(ersion)?\s*)?\d+(\.\d+)+\b|\bbuild\s*\d+\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        NonWord = new Regex(@"[^\p{L}\p{Nd}]+", RegexOptions.Compiled);

        StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "and", "for", "x64", "x86", "64", "32", "bit", "edition", "version", "setup", "installer",
            "update", "uninstall", "app", "application", "software", "program", "tools", "tool", "client", "free",
        };

        GenericPublishers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "microsoft", "microsoft corporation", "windows", "inc", "ltd", "llc", "gmbh", "corporation", "corp",
            "company", "software", "games", "studio", "studios", "team", "community",
        };

        // Names whose folders and keys belong to Windows or shared runtimes and are never leftovers.
        Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "windows", "microsoft", "common files", "system32", "syswow64", "program files", "programdata",
            "appdata", "temp", "dotnet", "directx", "vcredist", "nvidia corporation", "amd", "intel", "realtek",
            "windowsapps", "packages", "drivers", "lanneren",
        };
    }
}
