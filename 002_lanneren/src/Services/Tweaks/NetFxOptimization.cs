using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// .NET Framework (PRO "FRAMEWORK"): compiles the native images the framework has queued, for
/// each installed ngen (64- and 32-bit), so .NET programs do not compile them while running.
/// </summary>
public static class NetFxOptimization
{
    public static void Normal()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(windows)) return;
        foreach (var framework in new[] { "Framework64", "Framework" })
        {
            string ngen = Path.Combine(windows, "Microsoft.NET", framework, "v4.0.30319", "ngen.exe");
            if (!File.Exists(ngen)) continue;
            int rc = SysCmd.Run(ngen, "executeQueuedItems /nologo", out _, 10 * 60 * 1000);
            TweakSnapshot.Record("NetFxOptimization", framework + " queued", framework + " rc=" + rc);
        }
    }
}
