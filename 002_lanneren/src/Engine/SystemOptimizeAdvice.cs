namespace lanneren.Engine
{
    /// <summary>
    /// What the Optimize System page recommends for this PC (SystemOptimizeHardwareAdvisor.Analyze):
    /// the hardware read, each toggle's recommended state and a short reason per toggle.
    /// </summary>
    public sealed class SystemOptimizeAdvice
    {
        public bool BlockAutoDrivers { get; set; }
        public bool CopilotButtonOff { get; set; }
        public int CpuMaxMhz { get; set; }
        public string CpuName { get; set; } = "";
        public bool DebloatApps { get; set; }
        public bool DeliveryOptOff { get; set; }
        public bool ExplorerAltTab { get; set; }
        public bool ExplorerCompact { get; set; }
        public bool ExplorerFullPath { get; set; }
        public bool ExplorerOptimize { get; set; }
        public bool ExplorerQuickAccess { get; set; }
        public bool FastStartupEnabled { get; set; }
        public bool GameMode { get; set; }
        public string GpuName { get; set; } = "";
        public bool Hags { get; set; }
        public bool HasDiscreteGpu { get; set; }
        public bool IsLaptop { get; set; }
        public bool IsWindows11 { get; set; }
        public bool KeyboardOptimize { get; set; }
        public int LogicalProcessors { get; set; }
        public bool LowerRamUsage { get; set; }
        public bool MemoryIntegrityOn { get; set; }
        public bool MouseOptimize { get; set; }
        public bool MousePrecision { get; set; }
        public bool OptimizeGameDvr { get; set; }
        public bool Privacy { get; set; }
        public string ProfileLabel { get; set; } = "";
        public int RamGb { get; set; }
        public int RamSpeedMhz { get; set; }
        public string ReasonCopilotButton { get; set; } = "";
        public string ReasonDeliveryOpt { get; set; } = "";
        public string ReasonDrivers { get; set; } = "";
        public string ReasonExplorerAltTab { get; set; } = "";
        public string ReasonExplorerCompact { get; set; } = "";
        public string ReasonExplorerFullPath { get; set; } = "";
        public string ReasonExplorerOptimize { get; set; } = "";
        public string ReasonExplorerQuickAccess { get; set; } = "";
        public string ReasonFastStartup { get; set; } = "";
        public string ReasonGameDvr { get; set; } = "";
        public string ReasonGameMode { get; set; } = "";
        public string ReasonHags { get; set; } = "";
        public string ReasonKeyboardOptimize { get; set; } = "";
        public string ReasonLowerRam { get; set; } = "";
        public string ReasonMouseOptimize { get; set; } = "";
        public string ReasonMousePrecision { get; set; } = "";
        public string ReasonPrivacy { get; set; } = "";
        public string ReasonRecall { get; set; } = "";
        public string ReasonSearchHighlights { get; set; } = "";
        public string ReasonTelemetry { get; set; } = "";
        public string ReasonTelemetryHosts { get; set; } = "";
        public string ReasonTelemetryPolicy { get; set; } = "";
        public string ReasonTelemetryTasks { get; set; } = "";
        public string ReasonTransfer { get; set; } = "";
        public string ReasonUsb { get; set; } = "";
        public string ReasonUserInterface { get; set; } = "";
        public string ReasonVbs { get; set; } = "";
        public string ReasonWidgets { get; set; } = "";
        public string ReasonWindowsUpdate { get; set; } = "";
        public bool RecallOff { get; set; }
        public bool RemoveTransferLimit { get; set; }
        public bool SearchHighlightsOff { get; set; }
        public string Summary { get; set; } = "";
        public bool Telemetry { get; set; }
        public bool TelemetryHosts { get; set; }
        public bool TelemetryPolicy { get; set; }
        public bool TelemetryTasks { get; set; }
        public bool UsbSelectiveSuspend { get; set; }
        public bool UserInterface { get; set; }
        public bool VbsDisable { get; set; }
        public bool WidgetsOff { get; set; }
        public int WindowsBuild { get; set; }
        public string WindowsDisplayVersion { get; set; } = "";
        public string WindowsLabel { get; set; } = "";
        public bool WindowsUpdate { get; set; }
    }
}
