using Microsoft.UI.Xaml;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    public sealed partial class AppUninstallerWindow : AppWindowBase
    {
        /// <summary>True (and the window says so) when the account has no PRO access.</summary>
        private bool DenyWithoutPro()
        {
            if (Application.Current is App app && app.HasProCatalogAccess()) return false;
            if (!_proDenied)
            {
                _proDenied = true;
                DetailMeta.Text = lanneren.Core.LangExtension.Get("UninstallTool_ProOnly", "The uninstaller is part of PRO.");
            }
            return true;
        }
    }
}
