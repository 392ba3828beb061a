using Microsoft.UI.Xaml;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV
{
    // The config backup button opens the snapshot/restore choice (GConfigBackupAsync).
    private void BackupConfigBtn_Click(object sender, RoutedEventArgs e) => GConfigBackupAsync();
}
