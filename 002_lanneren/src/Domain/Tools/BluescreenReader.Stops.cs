using System.Collections.Generic;

namespace lanneren.Domain.Tools;

/// <summary>The names of the common stop (bug check) codes.</summary>
internal static partial class BluescreenReader
{
    static BluescreenReader()
    {
        foreach (var (code, name) in new (uint, string)[]
        {
            (0x0000000A, "IRQL_NOT_LESS_OR_EQUAL"),
            (0x0000001A, "MEMORY_MANAGEMENT"),
            (0x0000001E, "KMODE_EXCEPTION_NOT_HANDLED"),
            (0x00000024, "NTFS_FILE_SYSTEM"),
            (0x0000003B, "SYSTEM_SERVICE_EXCEPTION"),
            (0x00000050, "PAGE_FAULT_IN_NONPAGED_AREA"),
            (0x0000007A, "KERNEL_DATA_INPAGE_ERROR"),
            (0x0000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED"),
            (0x0000007F, "UNEXPECTED_KERNEL_MODE_TRAP"),
            (0x0000009F, "DRIVER_POWER_STATE_FAILURE"),
            (0x000000A0, "INTERNAL_POWER_ERROR"),
            (0x000000BE, "ATTEMPTED_WRITE_TO_READONLY_MEMORY"),
            (0x000000C2, "BAD_POOL_CALLER"),
            (0x000000C4, "DRIVER_VERIFIER_DETECTED_VIOLATION"),
            (0x000000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL"),
            (0x000000EF, "CRITICAL_PROCESS_DIED"),
            (0x000000F4, "CRITICAL_OBJECT_TERMINATION"),
            (0x00000101, "CLOCK_WATCHDOG_TIMEOUT"),
            (0x00000116, "VIDEO_TDR_FAILURE"),
            (0x00000117, "VIDEO_TDR_TIMEOUT_DETECTED"),
            (0x00000119, "VIDEO_SCHEDULER_INTERNAL_ERROR"),
            (0x00000124, "WHEA_UNCORRECTABLE_ERROR"),
            (0x00000133, "DPC_WATCHDOG_VIOLATION"),
            (0x00000139, "KERNEL_SECURITY_CHECK_FAILURE"),
            (0x0000013A, "KERNEL_MODE_HEAP_CORRUPTION"),
            (0x00000154, "UNEXPECTED_STORE_EXCEPTION"),
            (0x000001CA, "SYNTHETIC_WATCHDOG_TIMEOUT"),
            (0x0000021A, "WINLOGON_FATAL_ERROR"),
        })
            Stops[code] = name;
    }

    /// <summary>The name of a stop code, or "" for one not in the table.</summary>
    public static string StopName(uint code) => Stops.TryGetValue(code, out var name) ? name : "";
}
