using System;

namespace lanneren.Services
{
    // The name settings backups carry: "<brand>-settings-<date>" (the file picker adds ".json").
    internal static class LanneRenBranding
    {
        public static string BackupBrand => "LanneRen";

        public static string SettingsBackupFolder(string brand)
            => (string.IsNullOrWhiteSpace(brand) ? BackupBrand : brand.Trim()) + "-settings-" + DateTime.Now.ToString("yyyy-MM-dd");
    }
}
