using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace lanneren.Engine.Management
{
    /// <summary>The restore point buttons of the Tools and Optimize System pages.</summary>
    public static class RestorePoint
    {
        /// <summary>Opens Windows' System Protection settings.</summary>
        public static void RestorePointSettingOpen()
        {
            try { Process.Start(new ProcessStartInfo("SystemPropertiesProtection.exe") { UseShellExecute = true }); }
            catch (Exception) { }
        }

        /// <summary>0 when Windows created a new restore point, 1 otherwise.</summary>
        public static int RestorePointCreate()
            => RestorePointManager.CreateRestorePointDetailed() == RestorePointManager.RestorePointResult.Created ? 0 : 1;

        public static Task CreateStartupRestorePointAsync() => Task.Run(RestorePointCreate);
    }
}
