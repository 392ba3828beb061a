/*
 * Finds where a 64-bit crash dump header starts in raw bytes and reads a bug-check code written as
 * hex text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace lanneren.Domain.Tools;

internal static partial class BluescreenDumpReader
{
    private const int MaxBytes = 48 * 1024 * 1024;
    private static readonly HashSet<string> Core = new(StringComparer.OrdinalIgnoreCase)
    {
        "nt", "hal", "ntkrnlpa", "ks", "ndis", "win32k", "dxgkrnl", "storport", "disk", "pci", "ntfs", "fltmgr", "volmgr",
        "usbport", "vgk", "easyanticheat_eos", "gdrv", "protect", "spectrans", "mshpsmrv"
    };
    private readonly record struct Mod(ulong Base, uint Size, string Name);

    private static int FindPage(byte[] data)
    {
        var sig = "PAGEDU64"u8;
        // The bound keeps the eight-byte window inside the array; the first match wins, and -1
        // means the signature is absent or the data is too short.
        for (var i = 0; i + sig.Length <= data.Length; i++)
            if (data.AsSpan(i, sig.Length).SequenceEqual(sig)) return i;
        return -1;
    }

    private static void TryCodeFromText(string text, out uint code)
    {
        code = 0;
        var i = text.IndexOf("0x", StringComparison.OrdinalIgnoreCase);
        // Exactly eight digits must follow the prefix, so "0x0000007E" gives 0x7E, while a shorter
        // or unparsable tail leaves code at 0.
        if (i < 0 || i + 10 > text.Length) return;
        uint.TryParse(text.Substring(i + 2, 8), NumberStyles.HexNumber, null, out code);
    }
}
