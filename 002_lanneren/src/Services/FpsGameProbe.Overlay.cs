using System.Diagnostics;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

internal static partial class FpsGameProbe
{
    /// <summary>The process the running PRO session optimizes (optimizePRO.FullScreenApp holds its pid);
    /// false when no PRO session has a live target.</summary>
    public static bool TryProTarget(out int pid, out string exe)
    {
        pid = 0;
        exe = "";
        var pro = (Application.Current as App)?.optimizeProApp;
        if (pro == null || !int.TryParse(pro.FullScreenApp, out pid) || pid <= 0) { pid = 0; return false; }
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) { pid = 0; return false; }
            exe = p.ProcessName;
            return true;
        }
        catch { pid = 0; return false; }
    }
}
