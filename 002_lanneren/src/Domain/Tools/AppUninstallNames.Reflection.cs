/*
 * Declares the read-only static fields of a static partial class: three regular expressions and
 * three string sets, shared by every caller of the class.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace lanneren.Domain.Tools;

internal static partial class AppUninstallNames
{
    /// <summary>
    /// Readonly fixes only the reference; a Regex is immutable, so one instance can be matched from
    /// several threads.
    /// </summary>
    private static readonly Regex Parens;
    private static readonly Regex Versions;
    private static readonly Regex NonWord;

    /// <summary>
    /// The set contents can still change, since readonly does not freeze a HashSet.
    /// </summary>
    private static readonly HashSet<string> StopWords;

    private static readonly HashSet<string> GenericPublishers;

    private static readonly HashSet<string> Protected;
}
