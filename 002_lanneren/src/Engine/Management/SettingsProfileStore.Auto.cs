using System;
using System.IO;
using System.Linq;
using lanneren.Core;

namespace lanneren.Engine.Management
{
    // The Settings page's backup buttons: restore an automatic backup (after taking a "restore"
    // backup of the current state) and the settings reset (after a "reset" backup, the configuration
    // files and the Profile folder go, and the Basic, app and look settings go back to their defaults).
    // Both answer null, or the error text to show.
    public static partial class SettingsProfileStore
    {
        public const int NameMax = MaxNameLength;

        // The older page's "name already used" answer; UniqueName numbers a clash, so it is not given now.
        public const string ErrNameTaken = "name_taken";

        public static string ApplyAuto(Profile backup)
        {
            string fail = LangExtension.Get("setauto_restore_fail", "Nie udało się przywrócić kopii.");
            if (backup is null || FindById(backup.Id) is null) return fail;
            AutoSnapshot(true, "restore");
            // The "restore" backup rolls the oldest one off a full list; when that is the chosen one it goes back for its apply.
            lock (Sync) if (FindById(backup.Id) is null) Load().Profiles.Insert(0, backup);
            // Run on the pool: ApplyAsync resumes on the calling context, which would wait on itself here.
            var result = System.Threading.Tasks.Task.Run(() => ApplyAsync(backup.Id)).GetAwaiter().GetResult();
            return result.Ok ? null : fail;
        }

        public static string ResetAll()
        {
            if (AutoSnapshot(false, "reset") is null)
                return LangExtension.Get("setauto_reset_fail", "Nie udało się zapisać kopii, więc nic nie zresetowano.");
            DeleteConfiguration(AppPaths.Data);
            SettingsShareExport.ResetBasicAppLook();
            return null;
        }

        // The two configuration files the reset warning (setauto_reset_warn) keeps.
        static readonly string[] ResetKeeps = { "Wolumen.txt", "Zagadnienia.txt" };

        // What the reset warning names: the configuration files (the folder's .txt settings, but the two
        // kept) and the whole Profile folder are deleted; the defaults are made anew at the restart.
        internal static void DeleteConfiguration(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.txt"))
                if (!ResetKeeps.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)) File.Delete(file);
            var profileFolder = Path.Combine(folder, "Profile");
            if (Directory.Exists(profileFolder)) Directory.Delete(profileFolder, true);
        }
    }
}
