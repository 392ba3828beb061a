using System.Text;

namespace lanneren.Domain.Tools;

/// <summary>
/// The reading half: the stop code from the 64-bit dump header and the driver whose image holds
/// the faulting address, from the triage dump's driver list.
/// </summary>
internal static partial class BluescreenDumpReader
{
    // DUMP_HEADER64 fields, from the "PAGEDU64" signature.
    private const int BugCheckCode = 0x38;
    private const int BugCheckParameters = 0x40;
    private const int ExceptionAddress = 0xF10;
    // The triage dump follows the 0x2000-byte header; its driver list fields.
    private const int Triage = 0x2000;
    private const int DriverListOffset = 0x30;
    private const int DriverCount = 0x34;
    // DUMP_DRIVER_ENTRY64: name offset, then the loader entry (DllBase at +0x30, SizeOfImage at +0x40).
    private const int DriverEntrySize = 0xA8;
    private const int EntryBase = 8 + 0x30;
    private const int EntrySize = 8 + 0x40;

    /// <summary>Reads what can be read of one dump; a missing file gives an empty result.</summary>
    internal static BluescreenFacts Read(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new BluescreenFacts();
        byte[] data;
        try
        {
            using var fs = File.OpenRead(path);
            data = new byte[(int)Math.Min(fs.Length, MaxBytes)];
            fs.ReadExactly(data);
        }
        catch
        {
            return new BluescreenFacts { HasFile = true };
        }
        var page = FindPage(data);
        uint code;
        if (page < 0 || page + BugCheckParameters + 32 > data.Length)
        {
            TryCodeFromText(Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096)), out code);
            return new BluescreenFacts { HasFile = true, Readable = code != 0, Code = code == 0 ? "" : "0x" + code.ToString("X8"), Stop = BluescreenReader.StopName(code) };
        }
        code = BitConverter.ToUInt32(data, page + BugCheckCode);
        var mods = Modules(data, page);
        var addresses = new List<ulong>();
        if (page + ExceptionAddress + 8 <= data.Length) addresses.Add(BitConverter.ToUInt64(data, page + ExceptionAddress));
        for (var i = 0; i < 4; i++) addresses.Add(BitConverter.ToUInt64(data, page + BugCheckParameters + 8 * i));
        Mod? hit = null;
        foreach (var address in addresses)
        {
            foreach (var mod in mods)
            {
                if (address < mod.Base || address >= mod.Base + mod.Size) continue;
                if (hit is null || (Core.Contains(Path.GetFileNameWithoutExtension(hit.Value.Name)) && !Core.Contains(Path.GetFileNameWithoutExtension(mod.Name)))) hit = mod;
            }
        }
        var driver = hit?.Name ?? "";
        return new BluescreenFacts
        {
            HasFile = true,
            Readable = true,
            Driver = driver,
            DriverIsWindows = driver.Length > 0 && Core.Contains(Path.GetFileNameWithoutExtension(driver)),
            Code = "0x" + code.ToString("X8"),
            Stop = BluescreenReader.StopName(code),
        };
    }

    /// <summary>The triage dump's loaded drivers; empty when the list is not where it should be.</summary>
    private static List<Mod> Modules(byte[] data, int page)
    {
        var mods = new List<Mod>();
        var triage = page + Triage;
        if (triage + DriverCount + 4 > data.Length) return mods;
        var list = BitConverter.ToUInt32(data, triage + DriverListOffset);
        var count = BitConverter.ToUInt32(data, triage + DriverCount);
        if (list == 0 || count == 0 || count > 4096) return mods;
        for (var i = 0; i < count; i++)
        {
            long at = page + list + (long)i * DriverEntrySize;
            if (at + DriverEntrySize > data.Length) break;
            var nameAt = page + (long)BitConverter.ToUInt32(data, (int)at);
            var dllBase = BitConverter.ToUInt64(data, (int)at + EntryBase);
            var size = BitConverter.ToUInt32(data, (int)at + EntrySize);
            if (nameAt + 4 > data.Length) continue;
            var chars = BitConverter.ToUInt32(data, (int)nameAt);
            if (chars == 0 || chars > 260 || nameAt + 4 + chars * 2 > data.Length) continue;
            mods.Add(new Mod(dllBase, size, Encoding.Unicode.GetString(data, (int)nameAt + 4, (int)chars * 2)));
        }
        return mods;
    }
}
