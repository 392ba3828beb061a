/*
 * Part of the game-optimization view: a static constructor builds the LodBiasGameSettingPrefix
 * string and four compiled regexes for reading CS2 config text. Wrapper methods pass through to
 * the instance field _games and to NvidiaControlPanel. A nested comparer orders Minecraft version
 * strings by their numeric parts. The static values are built once, before the class is first
 * used, while the wrappers need _games to be set.
 */
using CommunityToolkit.WinUI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using lanneren.Engine;
using lanneren.Properties;
using lanneren.Views.Controls;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;

#pragma warning disable CA1416 


namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        static OptimizeGamesV()
        {
            // Each of the twelve characters comes from XOR-ing a pair of constants at run time.
            LodBiasGameSettingPrefix = string.Concat(
                (char)(1383639196u ^ 1383639248u), (char)(459880685u ^ 459880578u), (char)(394656830u ^ 394656858u), (char)(1858245695u ^ 1858245757u),
                (char)(633993382u ^ 633993423u), (char)(1176359985u ^ 1176360016u), (char)(538814914u ^ 538814897u), (char)(1921921880u ^ 1921921823u),
                (char)(694693597u ^ 694693564u), (char)(1759584815u ^ 1759584834u), (char)(1770893229u ^ 1770893256u), (char)(1836614831u ^ 1836614896u)
            );

            // CS2 cfg regexes
            Cs2CommandRegex = new Regex(@"^\s*([A-Za-z_][A-Za-z0-9_+\-]*)", RegexOptions.Compiled);
            // Matches from one double quote to the next; a quote cannot be escaped inside the
            // match.
            Cs2StringRegex = new Regex("\"[^\"]*\"", RegexOptions.Compiled);
            // The lookarounds stop matches inside identifiers or longer numbers: in "rate 2.5" it
            // matches 2.5, but in "cl_x2" it matches nothing, since the 2 follows a word
            // character.
            Cs2NumberRegex = new Regex(@"(?<![\w.])-?\d+(\.\d+)?(?![\w.])", RegexOptions.Compiled);
            // Without RegexOptions.Multiline, $ means end of input and . never crosses a newline,
            // so only a // on the last line can match; on single-line text it takes everything
            // from the first // onward.
            Cs2CommentRegex = new Regex(@"//.*$", RegexOptions.Compiled);
        }

        /// <summary>
        /// Safe wrappers — return an empty array when the lookup throws or yields null.
        /// </summary>
        private string[] SafeGetLastOptimizedGamesIDs()
        {
            try
            {
                var data = _games.GetLastOptimizedGamesIDs();
                return data ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }
        private string[] SafeLastUpdatedGamesOptimizations()
        {
            try
            {
                var data = _games.LastUpdatedGamesOptimizations();
                return data ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }
        private bool SafeCheckIFGpuIsNvidia()
        {
            return NvidiaControlPanel.IsNvidiaGpu();
        }

        /// <summary>
        /// Semantic version comparator for Minecraft version combos (1.8 &lt; 1.9 &lt; 1.12 &lt; 1.16.5 &lt; 1.21.11).
        /// Non-numeric components count as 0; numerically equal versions fall back to a case-insensitive string sort.
        /// </summary>
        private sealed class McVersionComparer : IComparer<string>
        {
            public static readonly McVersionComparer Instance = new McVersionComparer();
            public int Compare(string x, string y)
            {
                var vx = ParseMcVersionParts(x);
                var vy = ParseMcVersionParts(y);
                // Shorter versions are padded with zeros: "1.16" and "1.16.0" both compare as
                // [1,16,0], so the ordinal fallback decides and puts "1.16" first as the shorter
                // string.
                var len = Math.Max(vx.Length, vy.Length);
                for (int i = 0; i < len; i++)
                {
                    int a = i < vx.Length ? vx[i] : 0;
                    int b = i < vy.Length ? vy[i] : 0;
                    if (a != b) return a.CompareTo(b);
                }
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }

            private static int[] ParseMcVersionParts(string version)
            {
                // Null or empty yields no parts, so it equals any all-zero version such as "0.0"
                // numerically and the string comparison decides.
                if (string.IsNullOrEmpty(version)) return Array.Empty<int>();

                var parts = version.Split('.');
                var result = new int[parts.Length];

                for (int i = 0; i < parts.Length; i++)
                {
                    // Parts that fail to parse, such as "pre1" or the empty piece in "1..2",
                    // become 0; "1.8" gives [1,8] and sorts before "1.12" ([1,12]), unlike a plain
                    // string sort.
                    result[i] = int.TryParse(parts[i], out var val) ? val : 0;
                }

                return result;
            }
        }
    }
        
}

#pragma warning restore CA1416
