/*
 * Holds a letter, tooltip text and foreground, background and border colors as one immutable
 * value.
 */
using System.Security.Principal;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace lanneren.Services
{
    /// <summary>
    /// Being a readonly record struct, two badges compare equal when all five fields match.
    /// </summary>
    internal readonly record struct TrayMenuBadge(
        string Letter,
        string ToolTip,
        Color Foreground,
        Color Background,
        Color Border);
}
