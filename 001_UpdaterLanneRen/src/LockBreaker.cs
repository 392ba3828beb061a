/*
 * Finds which processes hold given files open, decides which of them belong to a checked install
 * directory, and stops only those. WhoLocks asks the Restart Manager in one session: it registers
 * the files that exist, reads the holder list in two passes (first the size, then the data), and
 * adds each holder's executable path. IsOurs decides every stop: the install directory must pass
 * IsSafeInstallDir and the executable must lie under it and outside Windows. FreeOurs and
 * StopInstallProcesses send the processes that pass to CloseThenKill, which reads the executable
 * path again before acting. Describe turns the same list into text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Updater_LanneRen
{
    // A process that holds a file open, as reported by the Windows Restart
    // Manager.
    public sealed class FileLocker
    {
        public int Pid;
        public string Name;        // process name (e.g. "lanneren"), or the service/display name
        public string ImagePath;   // full path of its .exe, or null where it couldn't be read
        public string ServiceName; // the service's own name when this is a service, otherwise null
        /// <summary>
        /// Set only from RmCritical in WhoLocks; IsOurs refuses any locker with this set.
        /// </summary>
        public bool Critical;      // "not safe to kill"

        /// <summary>
        /// Describe removes duplicates by this string, so two running lanneren.exe processes give
        /// one "lanneren.exe" entry; a service is named by its service name before its executable.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(ServiceName)) return "service " + ServiceName;
            if (!string.IsNullOrEmpty(ImagePath)) return Path.GetFileName(ImagePath);
            if (!string.IsNullOrEmpty(Name)) return Name;
            return "pid " + Pid;
        }
    }

    // Wraps rstrtmgr (Restart Manager) and the Win32 bits around it. A process
    // is only stopped when it runs from a checked install directory.
    public static class LockBreaker
    {
        /// <summary>
        /// Only RmService and RmCritical are read here; the numeric values must match what the
        /// Restart Manager returns.
        /// </summary>
        private enum RM_APP_TYPE
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// The fixed lengths of 256 and 64 characters must match the native arrays, or every later
        /// field is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;
            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);
        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle,
            uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices, string[] rgsServiceNames);
        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle,
            out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int flags, StringBuilder exeName, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        private const int CchRmSessionKey = 32;
        /// <summary>
        /// The Win32 ERROR_MORE_DATA code, which RmGetList returns when the array is too small for
        /// the list.
        /// </summary>
        private const int ErrorMoreData = 234;
        /// <summary>
        /// PROCESS_QUERY_LIMITED_INFORMATION, the access right that QueryFullProcessImageName
        /// needs.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 0x1000;

        // ------------------------------------------------------------------
        // Who holds these files right now
        // ------------------------------------------------------------------

        // Which processes hold any of these paths open right now. The list is
        // also empty when the Restart Manager could not be asked.
        public static List<FileLocker> WhoLocks(string[] paths)
        {
            List<FileLocker> result = new List<FileLocker>();
            // Only non-empty paths to existing files are registered; with none, no session is
            // started and the empty list comes back.
            List<string> existing = new List<string>();
            if (paths != null)
                foreach (string p in paths)
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) existing.Add(p);
            if (existing.Count == 0) return result;

            uint session;
            StringBuilder key = new StringBuilder(CchRmSessionKey + 1);
            try
            {
                // A non-zero code or an exception, such as rstrtmgr.dll failing to load, gives the
                // empty list.
                if (RmStartSession(out session, 0, key) != 0) return result;
            }
            catch { return result; }

            try
            {
                if (RmRegisterResources(session, (uint)existing.Count, existing.ToArray(),
                    0, null, 0, null) != 0) return result;

                uint needed = 0, count = 0, reasons = 0;
                RM_PROCESS_INFO[] infos = null;
                int rc = RmGetList(session, out needed, ref count, null, ref reasons);
                if (rc == ErrorMoreData && needed > 0)
                {
                    infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    rc = RmGetList(session, out needed, ref count, infos, ref reasons);
                }
                if (rc != 0 || infos == null) return result;

                // The loop runs to count, not infos.Length, because fewer entries than allocated
                // may have been filled.
                for (int i = 0; i < count; i++)
                {
                    RM_PROCESS_INFO info = infos[i];
                    FileLocker lk = new FileLocker
                    {
                        Pid = info.Process.dwProcessId,
                        Name = info.strAppName,
                        ServiceName = info.ApplicationType == RM_APP_TYPE.RmService
                            ? info.strServiceShortName : null,
                        Critical = info.ApplicationType == RM_APP_TYPE.RmCritical
                    };
                    // This is null when the process cannot be opened, and IsOurs then refuses that
                    // process.
                    lk.ImagePath = ImagePathOf(info.Process.dwProcessId);
                    result.Add(lk);
                }
            }
            catch { }
            finally
            {
                try { RmEndSession(session); } catch { }
            }
            return result;
        }

        // Whether the locker is a process run from the install directory that
        // may be stopped
        public static bool IsOurs(FileLocker locker, string installDir)
        {
            if (locker == null) return false;
            if (locker.Critical) return false;                 // csrss, wininit, ...
            if (!string.IsNullOrEmpty(locker.ServiceName)) return false; // svchost is never ours
            // Ids 0 to 4 cover the idle and System processes.
            if (locker.Pid <= 4) return false;
            if (locker.Pid == Process.GetCurrentProcess().Id) return false;

            // With no executable path there is nothing to place under the install directory, and
            // an unsafe install directory refuses every process.
            if (string.IsNullOrEmpty(locker.ImagePath) || !IsSafeInstallDir(installDir))
                return false;
            // The updater itself is skipped even when it runs from inside the install directory.
            if (Path.GetFileName(locker.ImagePath).Equals("Updater_LanneRen.exe", StringComparison.OrdinalIgnoreCase))
                return false;

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (IsUnder(installDir, windows) || IsUnder(locker.ImagePath, windows)) return false;

            // With installDir C:\Apps\LanneRen, C:\Apps\LanneRen\bin\x.exe is ours, but
            // C:\Apps\LanneRenOld\x.exe is not, because IsUnder adds a trailing separator.
            return IsUnder(locker.ImagePath, installDir);
        }

        // Closes nicely, then ends, whatever it is running that's ours (the
        // catalog editor, anything). Lockers that aren't ours are returned so
        // the caller can say so before writing.
        public static List<FileLocker> FreeOurs(string[] paths, string installDir)
        {
            // A locker that is ours but can't be stopped is not added here.
            List<FileLocker> left = new List<FileLocker>();
            foreach (FileLocker lk in WhoLocks(paths))
            {
                if (!IsOurs(lk, installDir)) { left.Add(lk); continue; }
                try
                {
                    // The Process object is disposed after the attempt. Kill failures and a
                    // process that has already exited land in the catch below.
                    using (Process p = Process.GetProcessById(lk.Pid))
                        CloseThenKill(p, lk.ImagePath);
                }
                catch { /* already gone, or could not be stopped */ }
            }
            return left;
        }

        // Close-then-kill the install's own processes. Never a critical or
        // service host. Returns how many were stopped.
        public static int StopInstallProcesses(string installDir)
        {
            int stopped = 0;
            if (string.IsNullOrEmpty(installDir)) return 0;
            Process[] all;
            // This path lists all processes instead of asking the Restart Manager. ServiceName and
            // Critical stay unset, so only the remaining IsOurs checks apply.
            try { all = Process.GetProcesses(); } catch { return 0; }
            foreach (Process p in all)
            {
                try
                {
                    // SafeName guards ProcessName, which can throw once the process has exited.
                    FileLocker lk = new FileLocker { Pid = p.Id, Name = SafeName(p), ImagePath = ImagePathOf(p.Id) };
                    if (!IsOurs(lk, installDir)) continue;
                    if (CloseThenKill(p, lk.ImagePath)) stopped++;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return stopped;
        }

        private static string SafeName(Process p) { try { return p.ProcessName; } catch { return null; } }

        // Fails if the pid was reused between the listing and now (image re-checked)
        private static bool CloseThenKill(Process p, string expectedImage)
        {
            // For example, if pid 5000 was lanneren.exe when listed but has since been reused by
            // another executable, the paths differ and nothing is touched.
            string now = ImagePathOf(p.Id);
            if (now == null || !now.Equals(expectedImage, StringComparison.OrdinalIgnoreCase)) return false;
            // A process that exited on its own counts as stopped.
            if (p.HasExited) return true;
            try
            {
                // CloseMainWindow returns false when there is no main window, and the code then
                // goes straight to Kill. Otherwise the process gets 3 seconds to exit by itself.
                if (p.CloseMainWindow() && p.WaitForExit(3000)) return true;
            }
            catch { }
            // An exception from Kill goes up to the caller's catch.
            if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
            return p.HasExited;
        }

        // A one-line summary for an error box. "" when unknown.
        public static string Describe(string[] paths)
        {
            // With no lockers, or a failed Restart Manager query, Join of the empty list returns
            // "".
            List<string> parts = new List<string>();
            foreach (FileLocker lk in WhoLocks(paths))
            {
                string s = lk.ToString();
                if (!parts.Contains(s)) parts.Add(s);
            }
            return string.Join(", ", parts.ToArray());
        }

        // ------------------------------------------------------------------
        // Paths
        // ------------------------------------------------------------------

        // The only destination this will touch: an existing install with
        // lanneren.exe in it, not a root, not a system or user folder
        public static bool IsSafeInstallDir(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return false;
                string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
                if (!File.Exists(Path.Combine(full, "lanneren.exe"))) return false;

                string root = (Path.GetPathRoot(full) ?? "").TrimEnd(Path.DirectorySeparatorChar);
                if (full.Equals(root, StringComparison.OrdinalIgnoreCase)) return false; // C:\

                // These are exact matches only: a subfolder such as Program Files\LanneRen still
                // passes. An empty folder path, meaning the folder is unavailable, is skipped.
                Environment.SpecialFolder[] danger = {
                    Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.Windows,
                    Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolder.Desktop,
                    Environment.SpecialFolder.Personal,
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolder.ApplicationData
                };
                foreach (Environment.SpecialFolder f in danger)
                {
                    string sp = Environment.GetFolderPath(f);
                    if (!string.IsNullOrEmpty(sp) &&
                        full.Equals(sp.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                // Downloads has no SpecialFolder value, so it is built from the user profile.
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (full.Equals(downloads, StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch { return false; }
        }

        private static bool IsUnder(string path, string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return false;
                // A null path makes GetFullPath throw, and the catch returns false.
                string p = Path.GetFullPath(path);
                string d = Path.GetFullPath(dir);
                // The separator makes the prefix test match whole directory names only.
                if (!d.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) d += Path.DirectorySeparatorChar;
                return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string ImagePathOf(int pid)
        {
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                if (h == IntPtr.Zero) return null;
                // The size goes in as the buffer's capacity and comes back as the number of
                // characters written. A path longer than 1024 characters makes the call fail and
                // returns null.
                StringBuilder sb = new StringBuilder(1024);
                int size = sb.Capacity;
                if (!QueryFullProcessImageName(h, 0, sb, ref size)) return null;
                return sb.ToString(0, size);
            }
            catch { return null; }
            finally { if (h != IntPtr.Zero) CloseHandle(h); }
        }
    }
}
