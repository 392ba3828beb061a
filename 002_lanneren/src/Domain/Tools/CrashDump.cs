using System;
using System.Collections.Generic;

namespace lanneren.Domain.Tools;

internal sealed class DumpModuleLine
{
    public string Name { get; init; } = "";
    public uint Size { get; init; }
    public ulong Base { get; init; }
}

internal sealed class DumpThreadLine
{
    public uint Id { get; init; }
    public uint Priority { get; init; }
    public ulong StackBytes { get; init; }
}

/// <summary>
/// Immutable after construction: every property is init-only, and string fields default to empty
/// rather than null.
/// </summary>
internal sealed class CrashDumpReport
{
    public bool HasFile { get; init; }
    public bool Readable { get; init; }
    public bool Truncated { get; init; }
    /// <summary>
    /// Set by the reader of the dump file; this class only carries the flag.
    /// </summary>
    public bool Kernel { get; init; }
    public long Bytes { get; init; }
    public string File { get; init; } = "";
    public string Code { get; init; } = "";
    public string Stop { get; init; } = "";
    public string Address { get; init; } = "";
    public string AddressModule { get; init; } = "";
    public string Parameters { get; init; } = "";
    public string System { get; init; } = "";
    public string Comment { get; init; } = "";
    /// <summary>
    /// Defaults to a shared empty array rather than null, so readers can enumerate Modules,
    /// Unloaded and Threads without null checks even when the dump was missing or unreadable.
    /// </summary>
    public IReadOnlyList<DumpModuleLine> Modules { get; init; } = Array.Empty<DumpModuleLine>();
    public IReadOnlyList<DumpModuleLine> Unloaded { get; init; } = Array.Empty<DumpModuleLine>();
    public IReadOnlyList<DumpThreadLine> Threads { get; init; } = Array.Empty<DumpThreadLine>();
}
