/*
 * Holds a pattern that matches a trailing four-digit year, optionally followed by PC, and a
 * private enum of titles.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace lanneren.Engine;

internal static class CodHqInstallProbe
{
    /// <summary>
    /// Group 1 captures the four digits; group 2 captures any whitespace-plus-PC tail, anchored at
    /// the string's end.
    /// </summary>
    private static readonly Regex YearSuffix = new("(\\d{4})(\\s+PC)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private enum CodHqTitle
    {
        Unknown,
        Warzone,
        BlackOps6,
        BlackOps7,
        ModernWarfareIii
    }
}
