using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Services;
using lanneren.Services.Config;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace lanneren.Views
{
    public sealed partial class HomeView : UserControl
    {
#if HOME_UNCALLED_GENERATION // stays out: nothing calls it (older PowerShell check through PowerShellHost; HomeView.FoundGames CheckPowershellAsync is the one Loaded runs)
        private async System.Threading.Tasks.Task UpdatePowershellIndicatorAsync()
        {
            bool ok = false;
            try
            {
                // The file check and the fallback run off the UI thread; ConfigureAwait(true)
                // returns here so the indicator is set on the UI thread.
                ok = await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        string systemPs1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                            "WindowsPowerShell", "v1.0", "powershell.exe");
                        if (File.Exists(systemPs1)) return true;
                        // Fallback when the system PowerShell binary is absent: run a trivial
                        // script that echoes '1' with a 4000 ms limit; only a successful call
                        // whose output holds '1' counts as found.
                        return PowerShellHost.TryInvoke("'1'", true, out string o, 4000) && o.Contains('1');
                    }
                    catch { return false; }
                }).ConfigureAwait(true);
            }
            catch { }
            // Any exception leaves ok false, so failures show the missing-PowerShell warning.
            if (PowershellNotFound != null) PowershellNotFound.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        }
#endif

        /// <summary>Reintento automático al volver a esta pestaña.</summary>
        private async void OnHomeVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility != Microsoft.UI.Xaml.Visibility.Visible) return;
            // Skips the reload while the shell is idle, even if the view became visible.
            if (TrayIdleService.IsShellIdle()) return;
            await LoadFoundGamesAsync();
        }
    }
}
