using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Engine.ApiCrypto;

internal static partial class ForcedUpdateGate
{
    private const uint MbIconWarning = 0x30;

    /// <summary>The updater repair record ("PENDING\thit\twhy\tattempts\tlastUnix") in the data folder.</summary>
    private static string PendingPath() => Path.Combine(AppPaths.Data, "update_pending.txt");

    private static void MarkDone(bool launched)
    {
        Volatile.Write(ref _ok, launched ? 1 : 0);
        Volatile.Write(ref _done, 1);
    }

    /// <summary>
    /// A retired build may not keep running: starts the updater and ends the process, exit code
    /// 0 when the updater was launched, 1 (after telling the user) when it could not start.
    /// </summary>
    internal static Task DemandThenExitAsync(string pulseIfFailed) => EnsureAsync(pulseIfFailed);

    private static void ExitAfterAttempt(bool launched, string pulseIfFailed)
    {
        if (!launched)
        {
            string text = "This version of LanneRen is no longer supported and the updater could not be started. Please reinstall LanneRen.";
            if (!string.IsNullOrWhiteSpace(pulseIfFailed)) text += Environment.NewLine + Environment.NewLine + pulseIfFailed;
            try { MessageBoxW(0, text, "LanneRen", MbIconWarning); } catch (Exception) { }
        }
        Environment.Exit(launched ? 0 : 1);
    }
}
