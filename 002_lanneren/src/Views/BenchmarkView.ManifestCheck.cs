/*
 * Checks for a newer bench manifest and, unless silent, reports a fetch failure, a network error
 * or that the installed version is current. A busy flag blocks overlapping checks, and Refresh
 * runs before and after so the view shows the check state.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren;
using lanneren.Services.Bench;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    private void CheckUpdateButton_Click(object sender, RoutedEventArgs e) => _ = CheckManifestAsync(false);

    async Task CheckManifestAsync(bool silent)
    {
        if (_checking) return;
        _checking = true;
        Refresh();
        try
        {
            _latest = await BenchInstaller.FetchManifestAsync(CancellationToken.None, !silent);
            // The fetched manifest replaces the current one unless version choosing is on and both
            // exist with different versions, which keeps the differing selection.
            if (_manifest == null || _latest == null || _manifest.Version == _latest.Version || !_chooseVersion)
                _manifest = _latest;
            if (_manifest == null && !silent)
                ShowInstallError(T("err_manifest"), true);
            else if (!silent)
            {
                var installed = BenchInstaller.Installed;
                if (installed != null && _manifest != null && !BenchInstaller.IsNewer(_manifest, installed))
                    ShowInstallError(T("up_to_date"), false);
            }
        }
        catch (Exception ex)
        {
            // In silent mode errors are swallowed with no message.
            if (!silent) ShowInstallError($"{T("err_network")} ({ex.Message})", true);
        }
        finally
        {
            // Reset in finally so a failed fetch does not block later checks.
            _checking = false;
            Refresh();
        }
    }
}
