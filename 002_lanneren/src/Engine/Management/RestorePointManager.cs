/*
 * Creates a Windows System Restore point. It tries the srclient SRSetRestorePointW call first and
 * falls back to the WMI SystemRestore.CreateRestorePoint method, with checks against existing
 * restore points in between. Before creating, it sets process-wide COM security once and enables
 * System Protection on the system drive if it looks off. It also sets the registry
 * creation-frequency value to 0 for the duration of the call, and the finally block puts the old
 * value back. Each step is written to the console and appended to a log file under the app's data
 * folder, and callers get a three-way result instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.UI.Xaml;
using System.Management;
using Microsoft.Win32;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Creates a Windows System Restore point (srclient -> WMI).
    /// </summary>
    public static partial class RestorePointManager
    {
        private static readonly string SystemRestoreRegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
        private static readonly string FrequencyValueName = "SystemRestorePointCreationFrequency";

        /// <summary>
        /// The lock and flag make CoInitializeSecurity run at most once per process, even when
        /// calls overlap; the flag is set before the call, so a failed attempt is never retried.
        /// </summary>
        private static readonly object ComSecurityLock = new();
        private static bool _comSecurityAttempted;

        public enum EventType
        {
            /// <summary>
            /// Begin and End form a pair around one change: End carries the sequence number that
            /// Begin returned.
            /// </summary>
            BeginSystemChange = 100,
            EndSystemChange = 101,
            BeginNestedSystemChange = 102,
            EndNestedSystemChange = 103
        }

        public enum RestorePointType
        {
            /// <summary>
            /// Of these values, only ModifySettings is sent by this class, to both the srclient and
            /// WMI paths.
            /// </summary>
            ApplicationInstall = 0,
            ApplicationUninstall = 1,
            DeviceDriverInstall = 10,
            ModifySettings = 12,
            CancelledOperation = 13
        }

        /// <summary>
        /// Created is also returned when WMI reports success but nothing confirms it.
        /// ProtectionDisabled is returned only when both APIs failed and protection still does not
        /// look enabled.
        /// </summary>
        public enum RestorePointResult
        {
            Created,
            ProtectionDisabled,
            Failed
        }

        /// <summary>
        /// With Unicode marshalling, ByValTStr with SizeConst 257 embeds a fixed 257-character
        /// buffer in the struct. MAX_DESC_W of 256 leaves one slot for the terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RESTOREPOINTINFO
        {
            public int dwEventType;
            public int dwRestorePtType;
            public long llSequenceNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public string szDescription;
        }

        /// <summary>
        /// Pack = 1 puts llSequenceNumber at offset 4, directly after the int, instead of padding
        /// it to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct STATEMGRSTATUS
        {
            public int nStatus;
            public long llSequenceNumber;
        }

        /// <summary>
        /// The return value is treated as a BOOL: 0 means failure. The detailed code comes back in
        /// STATEMGRSTATUS.nStatus.
        /// </summary>
        [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
        private static extern int SRSetRestorePointW(ref RESTOREPOINTINFO pRestorePtSpec, out STATEMGRSTATUS pSMgrStatus);

        /// <summary>
        /// Takes a drive string from GetSystemDrive; a return of 0 is read as success in
        /// TryEnableViaSrClient.
        /// </summary>
        [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
        private static extern int EnableSR(string drive);

        [DllImport("ole32.dll")]
        private static extern int CoInitializeSecurity(
            IntPtr pSecDesc,
            int cAuthSvc,
            IntPtr asAuthSvc,
            IntPtr pReserved1,
            int dwAuthnLevel,
            int dwImpLevel,
            IntPtr pAuthList,
            int dwCapabilities,
            IntPtr pReserved3);

        /// <summary>
        /// An nStatus of this value is the only srclient failure that earns one enable-and-retry
        /// pass.
        /// </summary>
        private const int ERROR_SERVICE_DISABLED = 1058;
        /// <summary>
        /// COM returns this when security was already set for the process, so it is logged as
        /// harmless.
        /// </summary>
        private const int RPC_E_TOO_LATE = unchecked((int)0x80010119);
        private const int MAX_DESC_W = 256;

        public static RestorePointResult CreateRestorePointDetailed()
        {
            // Every description starts with "LanneRen Restore", which the later description/time
            // checks search for. The formatted string is far shorter than 256 characters, so the
            // truncation is only a guard.
            var description = $"LanneRen Restore - {DateTime.Now:yyyy-MM-dd HH:mm}";
            if (description.Length > MAX_DESC_W)
                description = description[..MAX_DESC_W];

            Log($"Create restore point requested (system drive: {GetSystemDrive()})");

            // CoInitializeSecurity only takes effect if it runs before the process's COM security
            // is fixed, so it runs ahead of every srclient and WMI call below.
            EnsureComSecurityForSystemRestore();

            if (!IsSystemProtectionLikelyEnabled())
            {
                Log("System Protection not detected - enabling");
                TryEnableSystemProtection();
            }
            else
            {
                Log("System Protection already available - skip Enable");
            }

            // A negative value means no baseline could be read. In that case no sequence
            // comparison below can prove that a point was added.
            var sequenceBefore = GetMaxSequenceNumber();
            var hadSequenceBaseline = sequenceBefore >= 0;
            Log($"Sequence before create: {sequenceBefore}");

            object? previousFrequency = null;
            var frequencyChanged = false;

            try
            {
                // A value of 0 lifts the creation throttle. previousFrequency may stay null if the
                // value did not exist, and the finally block uses it.
                frequencyChanged = TrySetCreationFrequency(0, out previousFrequency);
                Log(frequencyChanged
                    ? $"SystemRestorePointCreationFrequency set to 0 (was: {FormatFrequency(previousFrequency)})"
                    : "Could not set SystemRestorePointCreationFrequency (need admin)");

                var srClientOk = CreateViaSrClient(description, out var statusError, out var newSequence);
                // Only the service-disabled status triggers the retry. A DLL load failure or an
                // exception leaves statusError at 0 and goes straight to verification and WMI.
                if (!srClientOk && statusError == ERROR_SERVICE_DISABLED)
                {
                    Log("System Protection still disabled - retrying enable");
                    TryEnableSystemProtection();
                    TryEnableViaSrClient();
                    srClientOk = CreateViaSrClient(description, out statusError, out newSequence);
                }

                // For example, with a baseline of 41 an API sequence of 42 returns Created at
                // once. A sequence of 41, or the 0 from a soft-skip, falls through to the checks
                // below.
                if (srClientOk && newSequence > 0 && (!hadSequenceBaseline || newSequence > sequenceBefore))
                {
                    Log($"Restore point created (api seq {newSequence}, previous max {sequenceBefore})");
                    return RestorePointResult.Created;
                }

                if (srClientOk)
                    Log($"srclient soft-skip or uncertain (api seq {newSequence}, previous max {sequenceBefore}) - fast verify");
                else
                    Log($"srclient failed (status={statusError}) - falling back to WMI CreateRestorePoint");

                // Fast path before the WMI call: SRSetRestorePoint often completes in a second
                // but WMI CreateRestorePoint can block for minutes ("Loading the System Restore Service").
                if (TryVerifyRecentRestorePoint("LanneRen Restore", TimeSpan.FromMinutes(5)))
                {
                    Log("Restore point verified by description/time match (fast path)");
                    return RestorePointResult.Created;
                }

                // Polls twice with a 350 ms sleep after each miss, so it adds at most about 0.7 s
                // before the slow WMI path.
                if (TryVerifySequenceIncreased(sequenceBefore, attempts: 2, delayMs: 350))
                {
                    Log("Restore point verified after srclient (sequence increased)");
                    return RestorePointResult.Created;
                }

                // A point with any description from the last 30 minutes counts only when srclient
                // reported OK. That case is treated as a throttled soft-skip rather than a
                // failure.
                if (srClientOk && TryVerifyRecentRestorePoint(null, TimeSpan.FromMinutes(30)))
                {
                    Log("Recent restore point already exists (soft-skip) - skip WMI recreate");
                    return RestorePointResult.Created;
                }

                // Protection is checked again here, so a drive that is still unprotected is
                // reported differently from any other failure.
                if (!CreateViaWmi(description))
                {
                    Log("Restore point creation failed (srclient + WMI)");
                    return IsSystemProtectionLikelyEnabled()
                        ? RestorePointResult.Failed
                        : RestorePointResult.ProtectionDisabled;
                }

                if (TryVerifyRecentRestorePoint("LanneRen Restore", TimeSpan.FromMinutes(5)))
                {
                    Log("WMI create verified by description/time match");
                    return RestorePointResult.Created;
                }

                // Without a baseline, the WMI return code of 0 is accepted with no sequence check.
                if (hadSequenceBaseline)
                {
                    // Some systems succeed (disk written) but GetMaxSequenceNumber stays flat -
                    // the WMI success is trusted in that case.
                    if (TryVerifySequenceIncreased(sequenceBefore, attempts: 3, delayMs: 400))
                    {
                        Log($"Restore point created via WMI and verified (was seq {sequenceBefore})");
                        return RestorePointResult.Created;
                    }

                    Log($"WMI CreateRestorePoint returned success; sequence still {sequenceBefore} (treating as created)");
                }

                return RestorePointResult.Created;
            }
            catch (Exception ex)
            {
                // Reached only by exceptions that escape the helpers, most of which catch their
                // own. The finally block still restores the frequency.
                Log($"Restore point exception: {ex.Message}");
                return RestorePointResult.Failed;
            }
            finally
            {
                // The value is restored only when this call wrote it, so a key that could not be
                // opened for writing is left untouched.
                if (frequencyChanged)
                    TryRestoreCreationFrequency(previousFrequency);
            }
        }

        private static void EnsureComSecurityForSystemRestore()
        {
            lock (ComSecurityLock)
            {
                if (_comSecurityAttempted)
                    return;
                _comSecurityAttempted = true;

                try
                {
                    // Passes no security descriptor and -1 authentication services, so COM picks
                    // them. Any hr is only logged and never stops the creation path.
                    int hr = CoInitializeSecurity(
                        IntPtr.Zero,
                        -1,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        6,
                        2,
                        IntPtr.Zero,
                        0x3000,
                        IntPtr.Zero);

                    if (hr == 0)
                        Log("CoInitializeSecurity OK");
                    else if (hr == RPC_E_TOO_LATE)
                        Log("CoInitializeSecurity already set (RPC_E_TOO_LATE) - continuing");
                    else
                        Log($"CoInitializeSecurity hr=0x{hr:X8} - continuing");
                }
                catch (Exception ex)
                {
                    Log($"CoInitializeSecurity exception: {ex.Message}");
                }
            }
        }

        private static bool CreateViaSrClient(string description, out int statusError, out long newSequence)
        {
            // These outputs start at 0, so the exception paths report status 0 and the caller will
            // not run the disabled-service retry.
            statusError = 0;
            newSequence = 0;

            try
            {
                var beginSpec = new RESTOREPOINTINFO
                {
                    dwEventType = (int)EventType.BeginSystemChange,
                    dwRestorePtType = (int)RestorePointType.ModifySettings,
                    llSequenceNumber = 0,
                    szDescription = description ?? string.Empty
                };

                int result = SRSetRestorePointW(ref beginSpec, out STATEMGRSTATUS status);
                // Either signal counts as failure: a zero BOOL or a nonzero nStatus. nStatus is
                // passed back so the caller can spot ERROR_SERVICE_DISABLED.
                if (result == 0 || status.nStatus != 0)
                {
                    statusError = status.nStatus;
                    Log($"SRSetRestorePoint Begin failed: result={result}, status={status.nStatus}, seq={status.llSequenceNumber}");
                    return false;
                }

                newSequence = status.llSequenceNumber;
                Log($"SRSetRestorePoint Begin OK (sequence {newSequence}, status {status.nStatus})");

                // Begin can succeed yet return no sequence. Returning true with newSequence 0
                // makes the caller skip the immediate Created path and run its verification
                // instead.
                if (newSequence <= 0)
                {
                    Log("Begin returned sequence 0 - skipping End, treating as soft-skip");
                    return true;
                }

                // Begin = 100 (disk write), End = 101 (checkpoint commit)
                var endSpec = new RESTOREPOINTINFO
                {
                    dwEventType = (int)EventType.EndSystemChange,
                    dwRestorePtType = (int)RestorePointType.ModifySettings,
                    llSequenceNumber = newSequence,
                    szDescription = description ?? string.Empty
                };

                // A failed End still returns true with Begin's sequence. statusError is set, but
                // the caller only looks at it when the result is false.
                result = SRSetRestorePointW(ref endSpec, out status);
                if (result == 0 || status.nStatus != 0)
                {
                    statusError = status.nStatus;
                    Log($"SRSetRestorePoint End warning: result={result}, status={status.nStatus} (keeping Begin seq {newSequence})");
                    return true;
                }

                Log($"SRSetRestorePoint End OK (sequence {newSequence})");
                return true;
            }
            catch (DllNotFoundException)
            {
                Log("srclient.dll not available");
                return false;
            }
            catch (Exception ex)
            {
                Log($"srclient exception: {ex.Message}");
                return false;
            }
        }

        private static bool CreateViaWmi(string description)
        {
            try
            {
                // SystemRestore is invoked as a static method on the local machine's root\default
                // namespace.
                var scope = new ManagementScope(@"\\.\root\default");
                var path = new ManagementPath("SystemRestore");

                using var cls = new ManagementClass(scope, path, new ObjectGetOptions());
                using var inParams = cls.GetMethodParameters("CreateRestorePoint");
                inParams["Description"] = description;
                inParams["RestorePointType"] = (int)RestorePointType.ModifySettings;
                inParams["EventType"] = (int)EventType.BeginSystemChange;

                // The 10-minute timeout covers long service start-up. The calling thread blocks
                // for as long as the call runs.
                var invoke = new InvokeMethodOptions(null, TimeSpan.FromMinutes(10));
                using var outParams = cls.InvokeMethod("CreateRestorePoint", inParams, invoke);
                // Only ReturnValue 0 counts as success; any other code is logged and returns
                // false.
                uint code = Convert.ToUInt32(outParams["ReturnValue"]);

                if (code == 0)
                {
                    Log("WMI CreateRestorePoint returned 0");
                    return true;
                }

                Log($"WMI CreateRestorePoint returned {code}");
                return false;
            }
            catch (Exception ex)
            {
                Log($"WMI CreateRestorePoint exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true if either the WMI Enable or EnableSR reports 0. The WMI exceptions are
        /// caught so that EnableSR is still attempted.
        /// </summary>
        public static bool TryEnableSystemProtection()
        {
            bool wmiOk = false;
            try
            {
                var drive = GetSystemDrive();
                var scope = new ManagementScope(@"\\.\root\default");
                var path = new ManagementPath("SystemRestore");

                using var cls = new ManagementClass(scope, path, new ObjectGetOptions());
                using var inParams = cls.GetMethodParameters("Enable");
                inParams["Drive"] = drive;

                using var outParams = cls.InvokeMethod("Enable", inParams, null);
                uint code = Convert.ToUInt32(outParams["ReturnValue"]);
                Log($"SystemRestore.Enable({drive}) returned {code}");
                wmiOk = code == 0;
            }
            catch (Exception ex)
            {
                Log($"SystemRestore.Enable exception: {ex.Message}");
            }

            bool grpcOk = TryEnableViaSrClient();
            return wmiOk || grpcOk;
        }

        private static bool TryEnableViaSrClient()
        {
            try
            {
                var drive = GetSystemDrive();
                int result = EnableSR(drive);
                Log($"EnableSR({drive}) returned {result}");
                return result == 0;
            }
            catch (Exception ex)
            {
                Log($"EnableSR exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The key opens as writable, which fails without admin rights. A missing key returns
        /// false; an access exception is logged and returns false. In both cases previousValue
        /// stays null.
        /// </summary>
        private static bool TrySetCreationFrequency(int minutes, out object? previousValue)
        {
            previousValue = null;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", writable: true);
                if (key == null)
                    return false;

                // The earlier value is read before the write, so the caller can put it back; it is
                // null when the value was absent.
                previousValue = key.GetValue("SystemRestorePointCreationFrequency");
                key.SetValue("SystemRestorePointCreationFrequency", minutes, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex)
            {
                Log($"Cannot adjust restore point frequency: {ex.Message}");
                return false;
            }
        }

        private static bool TryVerifySequenceIncreased(long sequenceBefore, int attempts, int delayMs)
        {
            // With no baseline, this returns false at once without sleeping.
            if (sequenceBefore < 0)
                return false;

            // Sleeps after every miss, including the last one. For example, 3 attempts at 400 ms
            // can add 1.2 s before returning false.
            for (int i = 0; i < attempts; i++)
            {
                var sequenceAfter = GetMaxSequenceNumber();
                if (sequenceAfter > sequenceBefore)
                {
                    Log($"Sequence increased: {sequenceBefore} -> {sequenceAfter}");
                    return true;
                }

                Thread.Sleep(delayMs);
            }

            return false;
        }

        private static void Log(string message)
        {
            // The console always gets the message. The file only gets it when an App instance
            // exists and has a non-blank data folder.
            Console.WriteLine(message);
            try
            {
                // Gives null when the current Application is not an App, which keeps logging to
                // the console only.
                var folder = (Application.Current as App)?.mainfolderofappdata;
                if (string.IsNullOrWhiteSpace(folder))
                    return;

                // Creates the folder if needed, then appends one timestamped line per message.
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "restorepoint_log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
