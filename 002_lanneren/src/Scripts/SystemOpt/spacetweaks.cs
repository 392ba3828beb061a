using System;
using System.IO;
using System.Management;
using lanneren;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>Storage tweaks: hibernation file (powercfg) and reserved storage (DISM Set-ReservedStorageState).
    /// Both changes are recorded in the tweak history.</summary>
    public static class SpaceTweaks
    {
        /// <summary>
        /// Cached DISM result, kept because a DISM query can take up to a minute.
        /// </summary>
        private static bool? _reserved;
        /// <summary>
        /// Set only after a successful read, so a failed read is retried on the next call instead
        /// of being cached as null.
        /// </summary>
        private static bool _reservedRead;

        private static string SysDrive
        {
            // Falls back to C: when SystemDrive is unset or empty, and appends a backslash so that
            // Path.Combine gives a root path like C:\hiberfil.sys.
            get { var d = Environment.GetEnvironmentVariable("SystemDrive"); return (d is { Length: > 0 } ? d : "C:") + "\\"; }
        }
        public static string HiberPath => Path.Combine(SysDrive, "hiberfil.sys");

        /// <summary>Hibernation present: the registry flag when readable, else the file's existence.</summary>
        public static bool HibernationOn()
        {
            int flag = SysOptReg.ReadDword(Microsoft.Win32.Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled");
            // The -1 flag is taken to mean the value could not be read, and the file's existence
            // is used in its place.
            return flag == -1 ? File.Exists(HiberPath) : flag != 0;
        }
        public static long HiberBytes()
        {
            // Missing or inaccessible file counts as zero bytes.
            try { var info = new FileInfo(HiberPath); return info.Exists ? info.Length : 0; } catch { return 0; }
        }
        /// <summary>Toggle hibernation via powercfg and record the change. /hibernate off deletes hiberfil.sys.</summary>
        public static bool SetHibernation(bool on, out string output)
        {
            string before = "hibernate=" + HibernationOn() + " bytes=" + HiberBytes();
            int rc = SysCmd.Run("powercfg.exe", on ? "/hibernate on" : "/hibernate off", out output, 30000);
            TweakSnapshot.Record(on ? "Hibernation.restore" : "Hibernation", before,
                "hibernate=" + HibernationOn() + " rc=" + rc);
            return rc == 0;
        }

        /// <summary>Reserved-storage state read through DISM, or null when it cannot be read. A successful read is
        /// cached until <paramref name="fresh"/> is requested.</summary>
        public static bool? ReservedStorageOn(bool fresh = false)
        {
            if (_reservedRead && !fresh) return _reserved;
            bool? state = SysCmd.Run("dism.exe", "/English /Online /Get-ReservedStorageState", out string output, 60000) != 0
                ? null
                : SystemTweakParsers.ReservedState(output);
            _reserved = state;
            _reservedRead = state.HasValue;
            return state;
        }

        /// <summary>Enable or disable reserved storage. Disabling is refused by Windows while reserved storage is in use
        /// — that's reported via <paramref name="inUse"/> rather than a generic failure so the UI can say why.</summary>
        public static bool SetReservedStorage(bool on, out bool inUse)
        {
            int rc = SysCmd.Run("dism.exe", "/English /Online /Set-ReservedStorageState /State:" + (on ? "Enabled" : "Disabled"),
                out string output, 120000);
            // Matching "in use" depends on the /English switch above, which keeps DISM's messages
            // in English whatever the system language.
            inUse = rc != 0 && output.Contains("in use", StringComparison.OrdinalIgnoreCase);
            TweakSnapshot.Record(on ? "ReservedStorage.restore" : "ReservedStorage", "rc=" + rc, output.Trim());
            // Forces a fresh read so that the cached state matches the change just made.
            ReservedStorageOn(true);
            return rc == 0;
        }
    }
}
