using System;
using System.Linq;

namespace lanneren.Engine.Management
{
    // The Settings page's backup buttons: restore an automatic backup (after taking a "restore"
    // backup of the current state) and the settings reset (after a "reset" backup, the Basic, app
    // and look settings go back to their defaults). Both answer null, or the error text to show.
    public static partial class SettingsProfileStore
    {
        public const int NameMax = MaxNameLength;

        // The older page's "name already used" answer; UniqueName numbers a clash, so it is not given now.
        public const string ErrNameTaken = "name_taken";

        public static string ApplyAuto(Profile backup)
        {
            if (backup is null || FindById(backup.Id) is null) return "missing";
            AutoSnapshot(true, "restore");
            // Run on the pool: ApplyAsync resumes on the calling context, which would wait on itself here.
            var result = System.Threading.Tasks.Task.Run(() => ApplyAsync(backup.Id)).GetAwaiter().GetResult();
            return result.Ok ? null : (string.IsNullOrEmpty(result.Error) ? "failed" : result.Error);
        }

        public static string ResetAll()
        {
            if (AutoSnapshot(false, "reset") is null) return "backup_failed";
            SettingsShareExport.ResetBasicAppLook();
            return null;
        }
    }
}
