using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace lanneren.Domain.Tools;

internal static partial class CrashDumpReportReader
{
    /// <summary>Table of the Dump helpers, in their order in the file.</summary>
    private static unsafe void InitDumpProxies()
    {
        DumpProxies = new nint[]
        {
            (nint)(delegate*<CrashDumpReport>)&DumpNewReport,
            (nint)(delegate*<CrashDumpReport, bool, void>)&DumpSetHasFile,
            (nint)(delegate*<CrashDumpReport, string, void>)&DumpSetFile,
            (nint)(delegate*<CrashDumpReport, long, void>)&DumpSetBytes,
            (nint)(delegate*<CrashDumpReport, bool, void>)&DumpSetKernel,
            (nint)(delegate*<byte[], int, uint>)&DumpU32,
            (nint)(delegate*<int, List<string>>)&DumpNewStringList,
            (nint)(delegate*<byte[], int, ulong>)&DumpU64,
            (nint)(delegate*<ref ulong, string, string>)&DumpFormatU64,
            (nint)(delegate*<string, string, string>)&DumpConcat,
            (nint)(delegate*<List<string>, string, void>)&DumpAddString,
            (nint)(delegate*<CrashDumpReport, bool, void>)&DumpSetReadable,
            (nint)(delegate*<CrashDumpReport, bool, void>)&DumpSetTruncated,
            (nint)(delegate*<ref uint, string, string>)&DumpFormatU32,
            (nint)(delegate*<string, string, string>)&DumpConcatSecond,
            (nint)(delegate*<CrashDumpReport, string, void>)&DumpSetCode,
            (nint)(delegate*<uint, string>)&DumpStopName,
            (nint)(delegate*<CrashDumpReport, string, void>)&DumpSetStop,
            (nint)(delegate*<string, IEnumerable<string>, string>)&DumpJoin,
            (nint)(delegate*<CrashDumpReport, string, void>)&DumpSetParameters,
            (nint)(delegate*<byte[], int, uint>)&DumpU32Second,
            (nint)(delegate*<List<DumpModuleLine>>)&DumpNewModuleList,
            (nint)(delegate*<List<DumpThreadLine>>)&DumpNewThreadList,
            (nint)(delegate*<byte[], uint, List<DumpModuleLine>>)&DumpReadModules,
            (nint)(delegate*<List<DumpModuleLine>, IEnumerable<DumpModuleLine>, void>)&DumpAddModules,
            (nint)(delegate*<byte[], uint, uint, List<DumpModuleLine>>)&DumpReadUnloaded,
            (nint)(delegate*<byte[], uint, List<DumpThreadLine>>)&DumpReadThreads,
            (nint)(delegate*<List<DumpThreadLine>, IEnumerable<DumpThreadLine>, void>)&DumpAddThreads,
            (nint)(delegate*<byte[], uint, ref uint, ref ulong, ref string, void>)&DumpReadException,
            (nint)(delegate*<byte[], uint, string>)&DumpReadSystem,
            (nint)(delegate*<byte[], uint, uint, bool, string>)&DumpReadComment,
            (nint)(delegate*<byte[], int>)&DumpFindPage,
            (nint)(delegate*<int, List<string>>)&DumpNewStringListSecond,
            (nint)(delegate*<byte[], int, ulong>)&DumpU64Second,
            (nint)(delegate*<ref ulong, string, string>)&DumpFormatU64Second,
            (nint)(delegate*<string, string, string>)&DumpConcatThird,
            (nint)(delegate*<List<string>, string, void>)&DumpAddStringSecond,
            (nint)(delegate*<string, int>)&DumpLength,
            (nint)(delegate*<string, IEnumerable<string>, string>)&DumpJoinSecond,
            (nint)(delegate*<byte[], int, ulong>)&DumpU64Third,
            (nint)(delegate*<List<DumpModuleLine>, ulong, string>)&DumpModuleAt,
        };
    }

    /// <summary>Table of the Report helpers, in their order in the file.</summary>
    private static unsafe void InitReportProxies()
    {
        ReportProxies = new nint[]
        {
            (nint)(delegate*<CrashDumpReport>)&ReportNew,
            (nint)(delegate*<CrashDumpReport, bool, void>)&ReportSetHasFile,
            (nint)(delegate*<List<DumpModuleLine>, int>)&ReportModuleCount,
            (nint)(delegate*<List<DumpThreadLine>, int>)&ReportThreadCount,
            (nint)(delegate*<CrashDumpReport, bool, void>)&ReportSetReadable,
            (nint)(delegate*<CrashDumpReport, bool, void>)&ReportSetTruncated,
            (nint)(delegate*<string, string, StringComparison, bool>)&ReportContains,
            (nint)(delegate*<CrashDumpReport, bool, void>)&ReportSetKernel,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetFile,
            (nint)(delegate*<CrashDumpReport, long, void>)&ReportSetBytes,
            (nint)(delegate*<ref uint, string, string>)&ReportFormatU32,
            (nint)(delegate*<string, string, string>)&ReportConcat,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetCode,
            (nint)(delegate*<uint, string>)&ReportStopName,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetStop,
            (nint)(delegate*<ref ulong, string, string>)&ReportFormatU64,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetAddress,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetAddressModule,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetParameters,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetSystem,
            (nint)(delegate*<string, string>)&ReportTrimComment,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReportSetComment,
            (nint)(delegate*<CrashDumpReport, IReadOnlyList<DumpModuleLine>, void>)&ReportSetModules,
            (nint)(delegate*<CrashDumpReport, IReadOnlyList<DumpModuleLine>, void>)&ReportSetUnloaded,
            (nint)(delegate*<CrashDumpReport, IReadOnlyList<DumpThreadLine>, void>)&ReportSetThreads,
        };
    }

    /// <summary>Table of the System helpers, in their order in the file.</summary>
    private static unsafe void InitSystemProxies()
    {
        SystemProxies = new nint[]
        {
            (nint)(delegate*<byte[], int, ushort>)&SystemU16,
            (nint)(delegate*<byte[], int, uint>)&SystemU32,
            (nint)(delegate*<ref ushort, string>)&SystemFormatU16,
            (nint)(delegate*<string, string, string>)&SystemConcat,
            (nint)(delegate*<ref byte, string>)&SystemFormatByte,
            (nint)(delegate*<ref uint, string>)&SystemFormatU32,
            (nint)(delegate*<string[], string>)&SystemConcatAll,
        };
    }

    /// <summary>Table of the Locate helpers, in their order in the file.</summary>
    private static unsafe void InitLocateProxies()
    {
        LocateProxies = new nint[]
        {
            (nint)(delegate*<SearchState, CrashHit>)&LocateHit,
            (nint)(delegate*<CrashHit, string>)&LocateExePath,
            (nint)(delegate*<string, string, StringComparison, bool>)&LocateEndsWith,
            (nint)(delegate*<string, bool>)&LocateFileExists,
            (nint)(delegate*<CrashHit, string>)&LocateExeName,
            (nint)(delegate*<string, string>)&LocateFileNameWithoutExtension,
            (nint)(delegate*<DateTime>)&LocateMinDate,
            (nint)(delegate*<Environment.SpecialFolder, string>)&LocateFolderPath,
            (nint)(delegate*<string, int>)&LocateLength,
            (nint)(delegate*<string, string, string>)&LocateCombine,
            (nint)(delegate*<string, bool>)&LocateDirectoryExists,
            (nint)(delegate*<string, string, string>)&LocateConcat,
            (nint)(delegate*<string, string, IEnumerable<string>>)&LocateEnumerateFiles,
            (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)&LocateGetEnumerator,
            (nint)(delegate*<IEnumerator<string>, string>)&LocateCurrent,
            (nint)(delegate*<string, ref SearchState, void>)&LocateConsider,
            (nint)(delegate*<System.Collections.IEnumerator, bool>)&LocateMoveNext,
            (nint)(delegate*<IDisposable, void>)&LocateDispose,
            (nint)(delegate*<string, string>)&LocateDirectoryName,
            (nint)(delegate*<string, bool>)&LocateIsBlank,
            (nint)(delegate*<SearchState, string>)&LocateBest,
        };
    }

    /// <summary>Table of the ModuleAt helpers, in their order in the file.</summary>
    private static unsafe void InitModuleAtProxies()
    {
        ModuleAtProxies = new nint[]
        {
            (nint)(delegate*<List<DumpModuleLine>, List<DumpModuleLine>.Enumerator>)&ModuleAtGetEnumerator,
            (nint)(delegate*<ref List<DumpModuleLine>.Enumerator, DumpModuleLine>)&ModuleAtCurrent,
            (nint)(delegate*<DumpModuleLine, ulong>)&ModuleAtBase,
            (nint)(delegate*<DumpModuleLine, uint>)&ModuleAtSize,
            (nint)(delegate*<DumpModuleLine, string>)&ModuleAtName,
            (nint)(delegate*<ref List<DumpModuleLine>.Enumerator, bool>)&ModuleAtMoveNext,
            (nint)(delegate*<ref List<DumpModuleLine>.Enumerator, void>)&ModuleAtDispose,
        };
    }
}
