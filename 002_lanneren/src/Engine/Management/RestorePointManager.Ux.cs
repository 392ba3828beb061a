using System;
using System.Diagnostics;

namespace lanneren.Engine.Management
{
    public static partial class RestorePointManager
    {
        public sealed record CreationUxResult(bool Success, string TitleFallback, string Message);

        /// <summary>Opens Windows' own restore point dialog (System Protection).</summary>
        public static CreationUxResult OpenCreationUx()
        {
            try
            {
                Process.Start(new ProcessStartInfo("SystemPropertiesProtection.exe") { UseShellExecute = true });
                return new CreationUxResult(true, "", "");
            }
            catch (Exception ex)
            {
                return new CreationUxResult(false, "System Protection:", ex.Message);
            }
        }
    }
}
