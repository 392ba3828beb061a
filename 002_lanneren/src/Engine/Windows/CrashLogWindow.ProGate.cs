using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows;

public sealed partial class CrashLogWindow : AppWindowBase
{
    /// <summary>
    /// True (and the empty state says so) when the account has no PRO access. Asked through the
    /// reader's gate (CrashLogAccess) on the UI thread, so a pass is stored for the reads that follow
    /// off it.
    /// </summary>
    private bool DenyWithoutPro()
    {
        if (CrashLogAccess.Allowed()) return false;
        if (!_proDenied)
        {
            _proDenied = true;
            EmptyTitle.Text = LangExtension.Get("CrashLog_ProOnly", "The crash log is part of PRO.");
            EmptyState.Visibility = Visibility.Visible;
        }
        return true;
    }
}
