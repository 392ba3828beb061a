/*
 * Records hangs of the current process for later diagnosis in the data crash folder. Log appends
 * timestamped lines to hangs.log and deletes the file once it passes 256 KiB, so it restarts
 * instead of being trimmed. Write prunes older dumps, checks the drive for 4 GiB of free space,
 * writes a minidump through dbghelp and returns its path, or null if any step fails or space is
 * short. Errors are swallowed in both methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace lanneren.Core
{
    internal static class HangDump
    {
        // MiniDump 类型：DataSegs | HandleData | UnloadedModules | PrivateReadWriteMemory | FullMemoryInfo | ThreadInfo | TokenInformation
        private const uint Flags = 0x0001
                                 | 0x0004
                                 | 0x0020
                                 | 0x0200
                                 | 0x0800
                                 | 0x1000
                                 | 0x40000;

        private const int KeepDumps = 2;
        private const long MinFreeBytes = 4L * 1024 * 1024 * 1024;
        private const long MaxLogBytes = 256 * 1024;

        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(nint process, uint pid, SafeFileHandle file, uint type, nint exception, nint userStream, nint callback);

        private static string Dir => Path.Combine(AppPaths.Data, "crash");

        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var path = Path.Combine(Dir, "hangs.log");
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                    File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch { }
        }

        public static string? Write()
        {
            string? path = null;
            try
            {
                Directory.CreateDirectory(Dir);
                // Skip(KeepDumps - 1) keeps only the newest existing dump before adding one; with
                // three old dumps, two are deleted, leaving two after this write.
                foreach (var old in new DirectoryInfo(Dir).GetFiles("hang-*.dmp")
                             .OrderByDescending(f => f.LastWriteTimeUtc)
                             .Skip(KeepDumps - 1))
                    old.Delete();

                // Pruning has already happened, so a full drive still loses old dumps even though
                // no new one is written.
                if (new DriveInfo(Path.GetPathRoot(Dir)!).AvailableFreeSpace < MinFreeBytes)
                    return null;

                path = Path.Combine(Dir, $"hang-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
                using var proc = Process.GetCurrentProcess();
                bool ok;
                // The stream is closed before the result is checked, so a failed dump can be
                // deleted below.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    ok = MiniDumpWriteDump(proc.Handle, (uint)proc.Id, fs.SafeFileHandle, Flags, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
                if (ok) return path;

                // Removes the partial file when MiniDumpWriteDump reports failure.
                File.Delete(path);
                return null;
            }
            catch
            {
                try
                {
                    // Also covers an exception thrown after the file was created, so no
                    // half-written dump is left behind.
                    if (path != null) File.Delete(path);
                }
                catch { }
                return null;
            }
        }
    }
}
