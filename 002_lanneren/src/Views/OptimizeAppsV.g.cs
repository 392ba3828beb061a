using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Automation.Peers;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Controls.Primitives;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Input;
using global::Microsoft.UI.Xaml.Markup;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Media.Animation;
using global::Microsoft.UI.Xaml.Media.Imaging;
using global::Microsoft.UI.Xaml.Navigation;
using global::Microsoft.UI.Xaml.Shapes;
using WinRT;
using lanneren;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Views;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class OptimizeAppsV : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.IDisposable, lanneren.Core.ITrayRestorable
    {

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void ApplyAmdCpBtn_Click(object _, RoutedEventArgs __)
        {
            if (_amdBusy)
            {
                return;
            }

            _amdBusy = true;
            AmdCpApplyBtn.IsEnabled = false;
            try
            {
                await ApplyAmdCpFromUiAsync().ConfigureAwait(true);
            }
            finally
            {
                _amdBusy = false;
                AmdCpApplyBtn.IsEnabled = true;
            }
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async System.Threading.Tasks.Task<bool> ApplyAmdCpFromUiAsync()
        {
            var options = CollectAmdCpOptionsFromUi();
            if (!options.Any(o => o.Enabled))
            {
                return false;
            }

            if (!AmdSoftwarePanel.HasBackup())
            {
                await System.Threading.Tasks.Task.Run(AmdSoftwarePanel.BackupAsync).ConfigureAwait(true);
            }

            var args = AmdSoftwarePanel.BuildApplyArgs(options);
            AmdSoftwarePanel.RunResult result = await System.Threading.Tasks.Task.Run(() => AmdSoftwarePanel.RunScriptAsync(args)).ConfigureAwait(true);
            using var doc = result.Json;
            int applied = 0, unsupported = 0, errors = 0;
            if (result.Ok && doc.RootElement.TryGetProperty("results", out JsonElement results))
            {
                foreach (JsonProperty prop in results.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        string status = prop.Value.GetString() ?? "";
                        if (status == "ok") applied++; else if (status != "unsupported") errors++;
                    }
                    else
                    {
                        foreach (JsonProperty axis in prop.Value.EnumerateObject())
                        {
                            string status = axis.Value.GetString() ?? "";
                            if (status == "ok") applied++; else if (status != "unsupported") errors++;
                        }
                    }
                }
            }

            if (AmdCpRestoreBtn != null)
            {
                AmdCpRestoreBtn.IsEnabled = AmdSoftwarePanel.HasBackup();
            }

            if (AmdCpStatus != null)
            {
                AmdCpStatus.Text = !result.Ok
                    ? AmdText("Nie udało się zastosować ustawień AMD (", "Could not apply the AMD settings (") + result.Error + ")."
                    : errors == 0
                        ? AmdText("Ustawienia AMD zastosowane (", "AMD settings applied (") + applied + AmdText(" zmian).", " changes).")
                        : AmdText("Zastosowano ", "Applied ") + applied + AmdText(", błędów: ", ", errors: ") + errors + ".";
            }

            return result.Ok && applied > 0 && errors == 0;
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void AmdCpBackupBtn_Click(object _, RoutedEventArgs __)
        {
            if (_amdBusy)
            {
                return;
            }

            _amdBusy = true;
            try
            {
                bool ok = await System.Threading.Tasks.Task.Run(AmdSoftwarePanel.BackupAsync).ConfigureAwait(true);
                AmdCpStatus.Text = ok
                    ? AmdText("Zapisano kopię obecnych ustawień AMD.", "Current AMD settings backed up.")
                    : AmdText("Nie udało się odczytać ustawień AMD.", "Could not read the AMD settings.");
                AmdCpRestoreBtn.IsEnabled = AmdSoftwarePanel.HasBackup();
            }
            finally
            {
                _amdBusy = false;
            }
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void AmdCpRestoreBtn_Click(object _, RoutedEventArgs __)
        {
            if (_amdBusy || !AmdSoftwarePanel.HasBackup())
            {
                return;
            }

            _amdBusy = true;
            try
            {
                bool ok = await System.Threading.Tasks.Task.Run(AmdSoftwarePanel.RestoreAsync).ConfigureAwait(true);
                AmdCpStatus.Text = ok
                    ? AmdText("Przywrócono ustawienia AMD z kopii.", "AMD settings restored from the backup.")
                    : AmdText("Przywracanie nie powiodło się w całości.", "The restore did not fully succeed.");
            }
            finally
            {
                _amdBusy = false;
            }
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void GConfigBackupAsync()
        {
            if (_selected == null) return;
            var pick = await GConfigBackupRestoreWindow.ShowAsync(AppCurrent?.mainfolderofapp ?? AppPaths.Root, _selected.Id ?? "", "app", _selected.Name ?? "").ConfigureAwait(true);
            if (pick.Cancelled) return;

            if (pick.Action == "snapshot")
            {
                string result = await ProgressBackupOrRestoreAppAsync(IsPl() ? "Tworzenie backupu configu" : "Creating config backup", "snapshot", IsPl() ? "Backup utworzony" : "Backup created").ConfigureAwait(true);
                if (result.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase))
                {
                    string folder = result.Contains('|') ? result.Split('|')[1] : "";
                    OptimizeMessageWindow.ShowOnUi(IsPl() ? $"Utworzono backup configu{(string.IsNullOrWhiteSpace(folder) ? "." : $": {folder}")}"
                                                                  : $"Config backup created{(string.IsNullOrWhiteSpace(folder) ? "." : $": {folder}")}");
                }
                else
                {
                    OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie znaleziono plików configu do backupu." : "No config files found to back up.");
                }
                await RefreshInstallFolderAndBackupUiAsync().ConfigureAwait(true);
                return;
            }

            if (pick.Action == "restore" && !string.IsNullOrWhiteSpace(pick.SessionId))
            {
                string result = await ProgressBackupOrRestoreAppAsync(IsPl() ? "Przywracanie configu z backupu" : "Restoring config from backup", "backup", IsPl() ? "Config przywrócony" : "Config restored", pick.SessionId).ConfigureAwait(true);
                if (result.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase))
                {
                    string restored = lanneren.Services.GConfig.GConfigBackupCatalog.FormatSessionTitle(
                        result.Contains('|') ? result.Split('|')[1] : "", IsPl());
                    string header = RestoredBackupFrom?.Text;
                    if (string.IsNullOrWhiteSpace(header)) header = IsPl() ? "Odzyskano konfig z" : "Config recovered from";
                    OptimizeMessageWindow.ShowOnUi(string.IsNullOrWhiteSpace(restored)
                        ? header
                        : header + ": " + restored);
                }
                else
                {
                    OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie udało się przywrócić wybranego backupu." : "Could not restore the selected backup.");
                }
                await RefreshInstallFolderAndBackupUiAsync().ConfigureAwait(true);
            }
        }
    }
}
