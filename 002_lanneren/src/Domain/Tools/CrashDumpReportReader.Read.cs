using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace lanneren.Domain.Tools;

/// <summary>
/// The reading half: finds the dump of a crash (WER LocalDumps, CrashDumps, Minidump, MEMORY.DMP)
/// and reads what it says. A user-mode minidump ("MDMP") gives the exception, the module at its
/// address, the module, unloaded-module and thread lists, the system and the comment; a kernel
/// dump ("PAGEDU64") gives the stop code, its four parameters, the Windows build and the comment.
/// At most MaxBytes of a file are read; what lies beyond is reported as truncated.
/// </summary>
internal static partial class CrashDumpReportReader
{
    private const uint MdmpSignature = 0x504D444D;   // "MDMP"
    private const int ThreadListStream = 3, ModuleListStream = 4, ExceptionStream = 6, SystemInfoStream = 7,
        CommentStreamA = 10, CommentStreamW = 11, UnloadedModuleListStream = 14;
    private const int MaxComment = 400;

    /// <summary>The report of a crash's dump; HasFile false when none is found or reading is not allowed.</summary>
    public static CrashDumpReport Read(CrashHit hit)
    {
        if (hit is null || !ReadIsAllowed()) return ReadNewReport();
        var path = ReadLocate(hit);
        if (path is null || ReadLength(path) == 0) return ReadNewReport();
        var info = ReadNewFileInfo(path);
        if (!ReadExists(info)) return ReadNewReport();
        return ReadFile(path, ReadFileLength(info));
    }

    /// <summary>Reads one dump file of the given length.</summary>
    internal static CrashDumpReport ReadFile(string path, long length)
    {
        byte[] head;
        try { head = ReadLoadPrefix(path, MaxBytes); }
        catch (IOException) { return Unreadable(path, length); }
        catch (UnauthorizedAccessException) { return Unreadable(path, length); }
        bool truncated = length > head.Length;
        if (head.Length >= 4 && ReadU32(head, 0) == MdmpSignature) return ReadFromMdmp(head, path, length, truncated);
        if (FindPage(head) >= 0) return ReadFromPage(head, path, length, truncated);
        return Unreadable(path, length);
    }

    private static CrashDumpReport Unreadable(string path, long length)
        => new CrashDumpReport { HasFile = true, File = path, Bytes = length, Readable = false };

    // ── locating the dump ──

    /// <summary>
    /// The dump written for this crash: the newest file within 30 minutes of it in the WER
    /// LocalDumps and CrashDumps folders (named after the program), else the system's Minidump
    /// folder and MEMORY.DMP for a bluescreen; null when there is none.
    /// </summary>
    private static string? Locate(CrashHit hit)
    {
        LocateState = new SearchState { hit = hit, best = null, bestTime = DateTime.MinValue };
        string exe = !string.IsNullOrWhiteSpace(hit.ExeName) ? hit.ExeName
            : !string.IsNullOrWhiteSpace(hit.ExePath) ? Path.GetFileName(hit.ExePath) : "";
        var folders = new List<(string Dir, string Pattern)>();
        if (hit.IsBluescreen)
        {
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            folders.Add((Path.Combine(win, "Minidump"), "*.dmp"));
            ConsiderCandidate(Path.Combine(win, "MEMORY.DMP"), ref LocateState);
        }
        else if (exe.Length > 0)
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            folders.Add((Path.Combine(local, "CrashDumps"), exe + "*.dmp"));
            folders.Add((Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "LocalDumps"), exe + "*.dmp"));
            var exeDir = Path.GetDirectoryName(hit.ExePath);
            if (!string.IsNullOrWhiteSpace(exeDir)) folders.Add((exeDir, Path.GetFileNameWithoutExtension(exe) + "*.dmp"));
        }
        foreach (var (dir, pattern) in folders)
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir, pattern)) ConsiderCandidate(f, ref LocateState);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return LocateState.best;
    }

    private static byte[] ReadPrefix(string path, int max)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[(int)Math.Min(max, fs.Length)];
        int read = 0, n;
        while (read < buffer.Length && (n = fs.Read(buffer, read, buffer.Length - read)) > 0) read += n;
        return read == buffer.Length ? buffer : buffer[..read];
    }

    // ── little-endian reads; out of range gives 0 ──

    private static ushort U16(byte[] d, int o) => o >= 0 && o + 2 <= d.Length ? BitConverter.ToUInt16(d, o) : (ushort)0;
    private static uint U32(byte[] d, int o) => o >= 0 && o + 4 <= d.Length ? BitConverter.ToUInt32(d, o) : 0u;
    private static ulong U64(byte[] d, int o) => o >= 0 && o + 8 <= d.Length ? BitConverter.ToUInt64(d, o) : 0ul;

    // ── user-mode minidump ──

    private static CrashDumpReport FromMdmp(byte[] d, string path, long length, bool truncated)
    {
        var r = new CrashDumpReport { HasFile = true, File = path, Bytes = length, Kernel = false, Truncated = truncated };
        uint streams = U32(d, 8), dir = U32(d, 12);
        var modules = new List<DumpModuleLine>();
        var unloaded = new List<DumpModuleLine>();
        var threads = new List<DumpThreadLine>();
        uint code = 0; ulong address = 0; string parameters = "";
        bool haveException = false;
        var comments = new List<string>();
        for (uint i = 0; i < streams && i < 4096; i++)
        {
            int e = (int)(dir + i * 12);
            if (e + 12 > d.Length) break;
            uint type = U32(d, e), size = U32(d, e + 4), rva = U32(d, e + 8);
            switch ((int)type)
            {
                case ModuleListStream: modules.AddRange(ReadModules(d, rva)); break;
                case UnloadedModuleListStream: unloaded.AddRange(ReadUnloaded(d, rva, size)); break;
                case ThreadListStream: threads.AddRange(ReadThreads(d, rva)); break;
                case ExceptionStream: ReadException(d, rva, ref code, ref address, ref parameters); haveException = true; break;
                case SystemInfoStream: r.System = ReadSystem(d, rva); break;
                case CommentStreamA: comments.Add(ReadComment(d, rva, size, false)); break;
                case CommentStreamW: comments.Add(ReadComment(d, rva, size, true)); break;
            }
        }
        r.Readable = streams > 0 && dir > 0 && dir < d.Length;
        if (haveException)
        {
            r.Code = "0x" + code.ToString("X8");
            r.Address = "0x" + address.ToString("X16");
            r.AddressModule = ModuleAt(modules, address);
            r.Parameters = parameters;
        }
        r.Comment = TrimComment(string.Join(" ", comments.Where(c => c.Length > 0)));
        r.Modules = modules;
        r.Unloaded = unloaded;
        r.Threads = threads;
        return r;
    }

    /// <summary>MINIDUMP_MODULE_LIST: a count and 108-byte entries (base, size, name RVA at 20).</summary>
    private static List<DumpModuleLine> ReadModules(byte[] d, uint rva)
    {
        var list = new List<DumpModuleLine>();
        uint count = U32(d, (int)rva);
        for (uint i = 0; i < count && i < 4096; i++)
        {
            int e = (int)(rva + 4 + i * 108);
            if (e + 108 > d.Length) break;
            string name = ReadName(d, U32(d, e + 20));
            if (name.Length == 0) continue;
            list.Add(new DumpModuleLine { Name = name, Base = U64(d, e), Size = U32(d, e + 8) });
        }
        return list;
    }

    /// <summary>MINIDUMP_UNLOADED_MODULE_LIST: header size, entry size, count, then 24-byte entries.</summary>
    private static List<DumpModuleLine> ReadUnloaded(byte[] d, uint rva, uint size)
    {
        var list = new List<DumpModuleLine>();
        uint header = U32(d, (int)rva), entry = U32(d, (int)rva + 4), count = U32(d, (int)rva + 8);
        if (header < 12 || entry < 24) return list;
        for (uint i = 0; i < count && i < 4096; i++)
        {
            long e = rva + header + (long)i * entry;
            if (e + 24 > d.Length || e + 24 > rva + (long)size) break;
            string name = ReadName(d, U32(d, (int)e + 20));
            if (name.Length == 0) continue;
            list.Add(new DumpModuleLine { Name = name, Base = U64(d, (int)e), Size = U32(d, (int)e + 8) });
        }
        return list;
    }

    /// <summary>MINIDUMP_THREAD_LIST: a count and 48-byte entries (id, priority, stack size at 32).</summary>
    private static List<DumpThreadLine> ReadThreads(byte[] d, uint rva)
    {
        var list = new List<DumpThreadLine>();
        uint count = U32(d, (int)rva);
        for (uint i = 0; i < count && i < 65536; i++)
        {
            int e = (int)(rva + 4 + i * 48);
            if (e + 48 > d.Length) break;
            list.Add(new DumpThreadLine { Id = U32(d, e), Priority = U32(d, e + 12), StackBytes = U32(d, e + 32) });
        }
        return list;
    }

    /// <summary>MINIDUMP_EXCEPTION_STREAM: code at 8, address at 24, parameter count at 32, parameters from 40.</summary>
    private static void ReadException(byte[] d, uint rva, ref uint code, ref ulong address, ref string parameters)
    {
        int o = (int)rva;
        code = U32(d, o + 8);
        address = U64(d, o + 24);
        uint n = Math.Min(U32(d, o + 32), 15);
        var ps = new List<string>();
        for (int i = 0; i < n; i++) ps.Add("0x" + U64(d, o + 40 + i * 8).ToString("X"));
        parameters = string.Join(", ", ps);
    }

    /// <summary>MINIDUMP_SYSTEM_INFO as "Windows major.minor build N, K CPUs".</summary>
    private static string ReadSystem(byte[] d, uint rva)
    {
        int o = (int)rva;
        if (o + 24 > d.Length) return "";
        uint major = U32(d, o + 8), minor = U32(d, o + 12), build = U32(d, o + 16);
        byte cpus = d[o + 6];
        return string.Concat("Windows ", major.ToString(), ".", minor.ToString(), " build ", build.ToString(), ", ", cpus.ToString(), " CPUs");
    }

    private static string ReadComment(byte[] d, uint rva, uint size, bool unicode)
    {
        if (rva >= d.Length || size == 0) return "";
        int len = (int)Math.Min(size, (uint)(d.Length - rva));
        string s = (unicode ? Encoding.Unicode : Encoding.ASCII).GetString(d, (int)rva, len);
        return s.Replace('\0', ' ').Trim();
    }

    /// <summary>A MINIDUMP_STRING (byte length, UTF-16 text) reduced to the file name.</summary>
    private static string ReadName(byte[] d, uint rva)
    {
        uint bytes = U32(d, (int)rva);
        if (bytes == 0 || bytes > 2048 || rva + 4 + bytes > d.Length) return "";
        string full = Encoding.Unicode.GetString(d, (int)rva + 4, (int)bytes).TrimEnd('\0');
        int cut = Math.Max(full.LastIndexOf('\\'), full.LastIndexOf('/'));
        return cut >= 0 ? full.Substring(cut + 1) : full;
    }

    /// <summary>The module whose range holds the address, or "".</summary>
    private static string ModuleAt(List<DumpModuleLine> modules, ulong address)
    {
        foreach (var m in modules)
            if (address >= m.Base && address < m.Base + m.Size) return m.Name;
        return "";
    }

    private static string TrimComment(string comment)
    {
        var c = (comment ?? "").Trim();
        return c.Length <= MaxComment ? c : c.Substring(0, MaxComment).Trim();
    }

    // ── kernel dump ──

    /// <summary>
    /// DUMP_HEADER64: build at 12, stop code at 56, its four parameters from 64, comment at 0xFB0.
    /// A kernel dump whose header does not open the file is read from where "PAGEDU64" stands.
    /// </summary>
    private static CrashDumpReport FromPage(byte[] d, string path, long length, bool truncated)
    {
        int o = FindPage(d);
        uint build = U32(d, o + 12), code = U32(d, o + 56);
        var ps = new List<string>();
        for (int i = 0; i < 4; i++) ps.Add("0x" + U64(d, o + 64 + i * 8).ToString("X"));
        return new CrashDumpReport
        {
            HasFile = true,
            File = path,
            Bytes = length,
            Kernel = true,
            Readable = o + 96 <= d.Length,
            Truncated = truncated,
            Code = "0x" + code.ToString("X8"),
            Stop = BluescreenReader.StopName(code),
            Parameters = string.Join(", ", ps),
            System = build > 0 ? "Windows build " + build : "",
            Comment = TrimComment(ReadComment(d, (uint)(o + 0xFB0), 128, false)),
        };
    }
}
