/*
 * Defines two immutable value records: one pairs a LeftoverHit with a string code, the other holds
 * counts, a flag and a list of such pairs.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Domain.Tools;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.Win32;

namespace lanneren.Domain.Tools
{
    /// <summary>
    /// As a readonly record struct, equality compares Hit and Code by value.
    /// </summary>
    public readonly record struct LeftoverDeleteFailure(LeftoverHit Hit, string Code);
    /// <summary>
    /// Nothing here ties Failed to the length of Failures.
    /// </summary>
    public readonly record struct LeftoverDeleteResult(int Deleted, int Failed, bool NeedsAdmin, IReadOnlyList<LeftoverDeleteFailure> Failures);
}
