using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

public sealed partial class CrashLogWindow : AppWindowBase
{
    /// <summary>True (and the empty state says so) when the account has no PRO access.</summary>
    private bool DenyWithoutPro()
    {
        if (Application.Current is App app && app.HasProCatalogAccess()) return false;
        if (!_proDenied)
        {
            _proDenied = true;
            EmptyTitle.Text = LangExtension.Get("CrashLog_ProOnly", "The crash log is part of PRO.");
            EmptyState.Visibility = Visibility.Visible;
        }
        return true;
    }
}
