/*
 * Holds one immutable media snapshot: title, artist, artwork string, play state, whether next and
 * previous are available, and a DateTime stamp.
 */
using System;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Services;
using lanneren.Core;

using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Windows.System;

namespace lanneren.Views;

/// <summary>
/// Positional record, so snapshots with equal field values compare equal; Ad and CanSkip default to
/// false when omitted.
/// </summary>
public sealed record MediaInfo(string Title, string Artist, string Art, bool Playing,
    bool HasNext, bool HasPrev, DateTime At, bool Ad = false, bool CanSkip = false);
