/*
 * Plain data holders with no behavior: CrashDumpReport gathers flags, a byte count and text
 * fields, plus lists of DumpModuleLine entries for modules and unloaded modules and DumpThreadLine
 * entries for threads.
 */
using System;
using System.Collections.Generic;

namespace lanneren.Domain.Tools;

internal sealed class DumpModuleLine
{
    public string Name { get; set; } = "";
    public uint Size { get; set; }
    public ulong Base { get; set; }
}

internal sealed class DumpThreadLine
{
    public uint Id { get; set; }
    public uint Priority { get; set; }
    public ulong StackBytes { get; set; }
}

internal sealed class CrashDumpReport
{
    public bool HasFile { get; set; }
    public bool Readable { get; set; }
    public bool Truncated { get; set; }
    public bool Kernel { get; set; }
    public long Bytes { get; set; }
    /// <summary>
    /// Text fields start as empty strings, so a fresh report holds no null text until a caller
    /// assigns one.
    /// </summary>
    public string File { get; set; } = "";
    public string Code { get; set; } = "";
    public string Stop { get; set; } = "";
    public string Address { get; set; } = "";
    public string AddressModule { get; set; } = "";
    public string Parameters { get; set; } = "";
    public string System { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>
    /// Lists start as shared empty arrays, so enumerating a fresh report yields nothing instead of
    /// throwing.
    /// </summary>
    public IReadOnlyList<DumpModuleLine> Modules { get; set; } = Array.Empty<DumpModuleLine>();
    public IReadOnlyList<DumpModuleLine> Unloaded { get; set; } = Array.Empty<DumpModuleLine>();
    public IReadOnlyList<DumpThreadLine> Threads { get; set; } = Array.Empty<DumpThreadLine>();
}
