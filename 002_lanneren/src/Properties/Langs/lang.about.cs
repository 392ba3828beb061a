/*
 * Exposes the About page's texts as static string properties of the partial lang class. Each
 * property is expression-bodied, so every read calls _Texts with the property's own identifier,
 * produced by nameof. The text shown therefore depends on two things: what _Texts returns for that
 * exact name at the moment of the read, and the property name staying in step with whatever
 * entries _Texts looks names up in. Renaming a property silently changes the name it asks for,
 * because nameof follows the new identifier and the compiler cannot check that a matching entry
 * exists.
 */
using System.Text.Json;
using Windows.Storage;

namespace lanneren.Properties.Langs
{
    public static partial class lang
    {
        // ---------------------------------------------------------------
        // CARD 1 – PC Changes (makeChanges)
        // ---------------------------------------------------------------
        // Key: lang_PC_Changes_Changes_Description
        public static string PC_Changes_Changes_Description => _Texts(nameof(PC_Changes_Changes_Description));

        // Key: lang_PC_Changes_Changes_Tooltip
        public static string PC_Changes_Changes_Tooltip => _Texts(nameof(PC_Changes_Changes_Tooltip));

        // ---------------------------------------------------------------
        // CARD 2 – Temporary Files (temporaryAddedFiles)
        // ---------------------------------------------------------------
        // Key: lang_TemporaryAddedFiles_Description
        public static string TemporaryAddedFiles_Description => _Texts(nameof(TemporaryAddedFiles_Description));

        // Key: lang_TemporaryAddedFiles_Tooltip
        public static string TemporaryAddedFiles_Tooltip => _Texts(nameof(TemporaryAddedFiles_Tooltip));

        // ---------------------------------------------------------------
        // CARD 3 – Background Processes (2 children)
        // ---------------------------------------------------------------
        // Key: lang_BackgroundProcesses_Title
        public static string BackgroundProcesses_Title => _Texts(nameof(BackgroundProcesses_Title));

        // Key: lang_BackgroundProcesses_Description
        public static string BackgroundProcesses_Description => _Texts(nameof(BackgroundProcesses_Description));

        // Child 1: lang_BackgroundProcesses_Child_Helper
        public static string BackgroundProcesses_Child_Helper => _Texts(nameof(BackgroundProcesses_Child_Helper));

        // Child 2: lang_BackgroundProcesses_Child_Updater
        public static string BackgroundProcesses_Child_Updater => _Texts(nameof(BackgroundProcesses_Child_Updater));

        // ---------------------------------------------------------------
        // CARD 4 – System Information
        // ---------------------------------------------------------------
        // Key: lang_SystemInfo_Description
        public static string SystemInfo_Description => _Texts(nameof(SystemInfo_Description));

        // ---------------------------------------------------------------
        // CARD 5 – Addon (specs card)
        // ---------------------------------------------------------------
        // Key: lang_Addon_specs
        public static string Addon_specs => _Texts(nameof(Addon_specs));

        // ---------------------------------------------------------------
        // CARD 6 – Get info from system
        // ---------------------------------------------------------------
        // Key: lang_GetInfoFromSystem
        public static string GetInfoFromSystem => _Texts(nameof(GetInfoFromSystem));

        // Key: lang_MonitorTitle
        public static string MonitorTitle => _Texts(nameof(MonitorTitle));

        // Key: lang_RamSpeedLabel
        public static string RamSpeedLabel => _Texts(nameof(RamSpeedLabel));

        // Child 1: lang_RamClockLabel
        public static string RamClockLabel => _Texts(nameof(RamClockLabel));

        // Child 2: lang_RamUsageLabel
        public static string RamUsageLabel => _Texts(nameof(RamUsageLabel));

        // Child 3: lang_DeclaredMemoryLabel
        public static string DeclaredMemoryLabel => _Texts(nameof(DeclaredMemoryLabel));

        // Child 4: lang_DeclaredMemoryTooltip
        public static string DeclaredMemoryTooltip => _Texts(nameof(DeclaredMemoryTooltip));

        // Child 5: lang_RamTotalLabel
        public static string RamTotalLabel => _Texts(nameof(RamTotalLabel));

        // Child 6: lang_TempLabel
        public static string TempLabel => _Texts(nameof(TempLabel));

        // Child 7: lang_GpuCoreUsageLabel
        public static string GpuCoreUsageLabel => _Texts(nameof(GpuCoreUsageLabel));

        // Child 8: lang_GpuMemoryUsageLabel
        public static string GpuMemoryUsageLabel => _Texts(nameof(GpuMemoryUsageLabel));

        // Child 9: lang_GpuCoreClockLabel
        public static string GpuCoreClockLabel => _Texts(nameof(GpuCoreClockLabel));

        // Child 10: lang_GpuMemoryClockLabel
        public static string GpuMemoryClockLabel => _Texts(nameof(GpuMemoryClockLabel));

        // Child 11: lang_CpuClockLabel
        public static string CpuClockLabel => _Texts(nameof(CpuClockLabel));

        // Child 12: lang_CpuUsageLabel
        public static string CpuUsageLabel => _Texts(nameof(CpuUsageLabel));

        // Child 13: lang_CpuCoresThreadsLabel
        public static string CpuCoresThreadsLabel => _Texts(nameof(CpuCoresThreadsLabel));

        // Child 14: lang_SystemUptimeLabel
        public static string SystemUptimeLabel => _Texts(nameof(SystemUptimeLabel));

        // Child 15: lang_SystemProcessesLabel
        public static string SystemProcessesLabel => _Texts(nameof(SystemProcessesLabel));


        // Child 16: lang_RefreshIntervalLabel
        public static string RefreshIntervalLabel => _Texts(nameof(RefreshIntervalLabel));

        // ---------------------------------------------------------------
        // CARD 7 – About
        // ---------------------------------------------------------------
        // Key: lang_About
        public static string About => _Texts(nameof(About));
        /// <summary>
        /// From here on the properties carry no key comment, but they use the same lookup as those
        /// above. HardwareMonitorAbout asks _Texts for the name HardwareMonitorAbout, spelled
        /// exactly as the identifier.
        /// </summary>
        public static string HardwareMonitorAbout => _Texts(nameof(HardwareMonitorAbout));
        /// <summary>
        /// AvailableSensorsLabel is its own entry even though it sits beside other sensor texts. It
        /// can therefore be worded apart from the other labels, and changing it touches only this
        /// one lookup.
        /// </summary>
        public static string AvailableSensorsLabel => _Texts(nameof(AvailableSensorsLabel));
        /// <summary>
        /// Expand-all and collapse-all are two separate lookups rather than one text with a toggle.
        /// Each language can word them independently, and each needs its own entry for the matching
        /// name.
        /// </summary>
        public static string AboutSensorExpandAll => _Texts(nameof(AboutSensorExpandAll));
        public static string AboutSensorCollapseAll => _Texts(nameof(AboutSensorCollapseAll));
        /// <summary>
        /// The PawnIO pair keeps its mixed case and underscores as written. nameof passes that
        /// exact spelling, underscores included, so the entries _Texts reads must use the same
        /// spelling for both the title and the description.
        /// </summary>
        public static string PawnIO_About_Title => _Texts(nameof(PawnIO_About_Title));
        public static string PawnIO_About_Description => _Texts(nameof(PawnIO_About_Description));
        /// <summary>
        /// Each CpuTempSource text is a separate property and a separate lookup. Adding another
        /// source option therefore takes both a new property here and a matching entry for its new
        /// name wherever _Texts finds its texts.
        /// </summary>
        public static string CpuTempSourceAuto => _Texts(nameof(CpuTempSourceAuto));
        public static string CpuTempSourceMaxCores => _Texts(nameof(CpuTempSourceMaxCores));
        public static string CpuTempSourceAvgCores => _Texts(nameof(CpuTempSourceAvgCores));
        public static string CpuTempSourceSensor => _Texts(nameof(CpuTempSourceSensor));
        /// <summary>
        /// CpuTempSourceLabel here is a static property of lang. It is reached as
        /// lang.CpuTempSourceLabel, so it does not collide with any instance member of the same
        /// name on another class.
        /// </summary>
        public static string CpuTempSourceLabel => _Texts(nameof(CpuTempSourceLabel));
        /// <summary>
        /// Nothing is cached in these properties. Reading CpuTempSourceHintAuto twice calls _Texts
        /// twice, so any change in what _Texts returns for that name shows on the very next read,
        /// without the property itself being touched.
        /// </summary>
        public static string CpuTempSourceHintAuto => _Texts(nameof(CpuTempSourceHintAuto));

    }
}
