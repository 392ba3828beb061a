/*
 * Builds a SystemOptimizeAdvice from a RAM size, CPU, GPU and RAM description strings, and from
 * probes of the running machine such as the processor count, a laptop check and the Windows build
 * read from the registry. Analyze fixes most toggles to constant defaults. It then derives RAM
 * trimming, driver blocking, Fast Startup and Game Mode from the hardware and Windows version,
 * builds a one-line Summary, and finally calls FillReasons. FillReasons reads those flags and the
 * Summary to write one explanation string per toggle in English or Polish, and also sets several
 * Explorer and mouse flags. TryParseRamGb is a separate public parser that totals gigabytes from a
 * '|'- and ';'-separated RAM string.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Engine
{
    /// <summary>
    /// Picks optimize defaults from hardware specs — the ones loaded on Start,
    /// not answers from the Test quiz.
    ///
    /// Assumptions:
    /// • Telemetry / Privacy / UI / mouse / keyboard: mostly safe on any PC
    /// • RAM: auto-lower only when clearly tight (&lt;16 GB, or weak CPU + under 32 GB)
    /// • BlockAutoDrivers: ON only with a discrete GPU (never on iGPU)
    /// • FastStartup: ON only on laptop without dGPU (never on desktop)
    /// • Updates: ON by default (less 24H2-style background WU spikes)
    /// </summary>
    public static partial class SystemOptimizeHardwareAdvisor
    {
        /// <summary>
        /// GB thresholds used by Analyze; MidRamGb also replaces a non-positive ramGb, and all
        /// three are compared against the Windows 11 adjusted effective RAM rather than the
        /// installed size.
        /// </summary>
        public const int LowRamGb = 8;
        public const int MidRamGb = 16;
        public const int HighRamGb = 32;

        /// <summary>
        /// Each call also reads the environment and registry, so the result depends on the current
        /// machine as well as the arguments; a ramGb of zero or less is treated as 16 GB.
        /// </summary>
        public static SystemOptimizeAdvice Analyze(int ramGb, string cpuInfo, string gpuInfo, string ramInfo)
        {
            // Math.Max keeps the count at least 1; a positive thread count parsed from cpuInfo
            // replaces it, so cores means logical processors either way.
            int cores = Math.Max(1, Environment.ProcessorCount);
            int maxMhz = ParseCpuMaxMhz(cpuInfo);
            int threads = ParseCpuThreads(cpuInfo);
            if (threads > 0)
                cores = threads;

            int ramSpeed = ParseAvgRamSpeedMhz(ramInfo);
            bool discreteGpu = HasDiscreteGpu(gpuInfo);
            bool laptop = DetectLaptop();
            // A missing RAM size becomes 16 GB, which on Windows 11 becomes 13 effective GB and so
            // still turns LowerRamUsage on.
            if (ramGb <= 0)
                ramGb = MidRamGb;
            DetectWindows(out int windowsBuild, out string windowsDisplayVersion, out bool isWin11, out string winLabel);

            // Toggles that do not depend on hardware are fixed here; Hags, VbsDisable and
            // DebloatApps start off, and RemoveTransferLimit can still be cleared later by
            // FillReasons.
            var advice = new SystemOptimizeAdvice
            {
                RamGb = ramGb,
                LogicalProcessors = cores,
                CpuMaxMhz = maxMhz,
                RamSpeedMhz = ramSpeed,
                HasDiscreteGpu = discreteGpu,
                IsLaptop = laptop,
                Telemetry = true,
                Privacy = true,
                UserInterface = true,
                KeyboardOptimize = true,
                ExplorerOptimize = true,
                MouseOptimize = true,
                WindowsUpdate = true,
                OptimizeGameDvr = true,
                RemoveTransferLimit = true,
                UsbSelectiveSuspend = true,
                WidgetsOff = true,
                SearchHighlightsOff = true,
                DeliveryOptOff = true,
                Hags = false,
                VbsDisable = false,
                DebloatApps = false,
                WindowsBuild = windowsBuild,
                WindowsDisplayVersion = windowsDisplayVersion,
                IsWindows11 = isWin11,
                WindowsLabel = winLabel
            };

            // Lower RAM only when small, or modest but paired with a weak CPU.
            // Do not throttle 32 GB+ strong rigs just because they have dGPU.
            bool weakCpu = cores <= 4 || maxMhz > 0 && maxMhz < 2800;
            // Windows 11 keeps about 3 GB more for the shell (DWM, widgets); count that as unavailable.
            bool win11ReservesMore = isWin11;
            // Example: 16 GB on Windows 11 gives 13 effective GB; Math.Max stops 1 or 2 GB from
            // going negative.
            int effectiveRamGb = win11ReservesMore ? Math.Max(0, ramGb - 3) : ramGb;
            // && binds tighter than ||, so this reads as under 16 GB, or under 32 GB with a weak
            // CPU; weakCpu likewise means at most 4 threads or a known clock under 2800 MHz, and
            // an unknown clock of 0 alone never counts as weak. Example: 24 effective GB with 8
            // threads at 2400 MHz lowers RAM.
            bool autoLowerRam = effectiveRamGb < MidRamGb ||
                                effectiveRamGb < HighRamGb && weakCpu;
            // Tight profile: 8 effective GB or less, or under 16 effective GB with at most 6
            // threads.
            bool win11TightProfile = effectiveRamGb <= LowRamGb ||
                                       effectiveRamGb < MidRamGb && cores <= 6;
            advice.LowerRamUsage = autoLowerRam || win11TightProfile;
            // Runs after the combination so it has the last word: 32+ effective GB (35+ installed
            // on Windows 11), 12+ threads and no weak CPU always leave LowerRamUsage off.
            if (effectiveRamGb >= HighRamGb && cores >= 12 && !weakCpu)
                advice.LowerRamUsage = false;

            // BlockAutoDrivers only with discrete GPU.
            advice.BlockAutoDrivers = discreteGpu;
            // Fast Startup on desktop = usually worse cold boot (driver hibernate mess).
            advice.FastStartupEnabled = laptop && !discreteGpu;
            // Game Mode needs at least 4 logical processors and is turned back off on Windows 10
            // builds below 19041; an unknown build of 0 leaves it as is.
            advice.GameMode = cores >= 4;
            if (!isWin11 && windowsBuild > 0 && windowsBuild < 19041)
                advice.GameMode = false;

            // The Recall flag follows whether RecallSnapshotsOptimization reports Recall present,
            // and the Copilot button flag simply follows the Windows 11 check.
            advice.RecallOff = RecallSnapshotsOptimization.IsPresent();
            advice.CopilotButtonOff = isWin11;

            // Example: "Windows 11 23H2, 16 GB RAM, 8 thr, CPU 3600 MHz, dGPU, desktop"; the clock
            // and RAM speed parts are dropped when they are 0. ramGb here is the installed or
            // defaulted size, not the effective one.
            advice.Summary = $"{winLabel}, {ramGb} GB RAM, {cores} thr" +
                        (maxMhz > 0 ? $", CPU {maxMhz} MHz" : "") +
                        (ramSpeed > 0 ? $", RAM ~{ramSpeed} MHz" : "") +
                        (discreteGpu ? ", dGPU" : ", iGPU") +
                        (laptop ? ", laptop" : ", desktop");
            advice.CpuName = ParseCpuName(cpuInfo);
            advice.GpuName = ParseGpuName(gpuInfo);
            // FillReasons has to run after every flag and the Summary are set, because it reads
            // them and may also change RemoveTransferLimit and the Explorer and mouse flags.
            advice.MemoryIntegrityOn = TryIsMemoryIntegrityOn();
            FillReasons(advice);
            return advice;
        }

        /// <summary>Go popup: why each toggle is on — short, everyday wording (no kernel jargon).</summary>
        private static void FillReasons(SystemOptimizeAdvice advice)
        {
            // Polish text is used only when the running App reports "pl-PL"; any other value, an
            // application that is not App, or an exception falls back to English.
            bool pl = false;
            try { pl = (Microsoft.UI.Xaml.Application.Current as App)?.language == "pl-PL"; }
            catch { pl = false; }

            // Kept for the end of the method, where it is appended to a single reason.
            string summary = advice.Summary ?? string.Empty;

            advice.ReasonTelemetry = pl
                ? "mniej tła sieciowego Windows / reklam na każdym PC"
                : "less Windows/ad background chatter on every PC";
            advice.ReasonTelemetryPolicy = pl
                ? "AllowTelemetry=0 - mniej diagnostyki w tle"
                : "AllowTelemetry=0 - less diagnostic data in the background";
            advice.ReasonTelemetryHosts = pl
                ? "hosts + zapora na znane endpointy telemetrii (bez Skype/Xbox/Update)"
                : "hosts + firewall for known telemetry endpoints (no Skype/Xbox/Update)";
            advice.ReasonTelemetryTasks = pl
                ? "wyłącza Compatibility Appraiser i podobne zadania"
                : "disables Compatibility Appraiser and similar tasks";
            advice.ReasonPrivacy = pl
                ? "mniej telemetrii i zbierania danych w tle"
                : "less diagnostic / data collection in the background";
            advice.ReasonUserInterface = pl
                ? "lżejszy shell = mniej kosztu GPU/CPU przy graniu"
                : "lighter shell = less GPU/CPU cost while gaming";
            // Windows 11 suffixes are appended with " · "; builds 26100 and above also get the
            // 24H2 note.
            if (advice.IsWindows11)
            {
                advice.ReasonUserInterface += pl
                    ? " · Win11: widgety, Copilot, animacje Snap"
                    : " · Win11: widgets, Copilot, Snap animations";
                if (advice.WindowsBuild >= 26100)
                    advice.ReasonUserInterface += pl
                        ? " · 24H2 trzyma więcej w tle"
                        : " · 24H2 keeps more in the background";
            }
            advice.ReasonKeyboardOptimize = pl
                ? "Sticky Keys w grze potrafi zablokować ruch"
                : "Sticky Keys in-game can lock movement";
            advice.ReasonExplorerOptimize = pl
                ? "mniej overlayu Explorera i Alt+Tab bez kart przeglądarki"
                : "less Explorer chrome and Alt+Tab without browser tabs";
            // These flags are decided here rather than in Analyze: compact view and the Alt+Tab
            // tab filter follow the Windows 11 check, while pointer precision is always off and
            // full path and Quick Access are always on.
            advice.MousePrecision = false;
            advice.ExplorerCompact = advice.IsWindows11;
            advice.ExplorerFullPath = true;
            advice.ExplorerQuickAccess = true;
            advice.ExplorerAltTab = advice.IsWindows11;
            advice.ReasonMousePrecision = pl
                ? "w grach przyspieszenie wskaźnika psuje celność (RAW ma być 1:1)"
                : "pointer acceleration hurts aim; RAW should stay 1:1";
            advice.ReasonExplorerCompact = advice.IsWindows11
                ? (pl
                    ? "mniej paddingu w listach Explorera na Windows 11"
                    : "less padding in Explorer lists on Windows 11")
                : (pl
                    ? "widok kompaktowy jest tylko na Windows 11"
                    : "compact view exists only on Windows 11");
            advice.ReasonExplorerFullPath = pl
                ? "widać pełną ścieżkę zamiast samej nazwy folderu"
                : "shows the full folder path instead of just the name";
            advice.ReasonExplorerQuickAccess = pl
                ? "mniej rozpraszaczy w panelu Szybki dostęp"
                : "less clutter in Quick Access";
            advice.ReasonExplorerAltTab = advice.IsWindows11
                ? (pl
                    ? "Alt+Tab bez kart Edge, tylko okna"
                    : "Alt+Tab without Edge tabs, windows only")
                : (pl
                    ? "filtr kart Alt+Tab jest tylko na Windows 11"
                    : "Alt+Tab tab filter exists only on Windows 11");
            // Desktops and any machine with a discrete GPU get the gaming-PC wording; only laptops
            // on integrated graphics get the laptop wording.
            if (!advice.IsLaptop || advice.HasDiscreteGpu)
                advice.ReasonMouseOptimize = pl
                    ? "PC do gier - RAW 1:1 bez przyspieszenia Windows"
                    : "gaming PC - RAW 1:1 without Windows acceleration";
            else
                advice.ReasonMouseOptimize = pl
                    ? "przyspieszenie Windows psuje celność także na laptopie"
                    : "Windows acceleration hurts aim on laptops too";
            advice.ReasonWindowsUpdate = pl
                ? "unikasz niespodziewanych skoków dysku/CPU podczas gry"
                : "avoids surprise disk/CPU spikes during games";
            // Windows 11 at build 26100+ and any known Windows 10 build get an extra note; Windows
            // 11 below 26100, or an unknown build, keep the base reason.
            if (advice.IsWindows11 && advice.WindowsBuild >= 26100)
                advice.ReasonWindowsUpdate += pl
                    ? " · 24H2+ częściej pcha duże aktualizacje w tle"
                    : " · 24H2+ pushes large updates in the background more often";
            else if (!advice.IsWindows11 && advice.WindowsBuild > 0)
                advice.ReasonWindowsUpdate += pl
                    ? " · Win10 też potrafi zaskoczyć restartem WU w trakcie sesji"
                    : " · Win10 can still surprise you with a WU reboot mid-session";
            // Shows advice.RamGb, the installed size, so a 16 GB Windows 11 machine reads "tight
            // RAM (16 GB)" because its effective 13 GB fell below the threshold.
            if (advice.LowerRamUsage)
            {
                advice.ReasonLowerRam = pl
                    ? $"mało / ciasno z RAM ({advice.RamGb} GB) - zostaw więcej pamięci grom"
                    : $"tight RAM ({advice.RamGb} GB) - keep more memory for games";
                if (advice.IsWindows11)
                    advice.ReasonLowerRam += pl
                        ? " · Win11 zjada więcej RAM niż Win10 (DWM / widgety)"
                        : " · Win11 uses more RAM than Win10 (DWM / widgets)";
            }
            else
                advice.ReasonLowerRam = pl
                    ? $"wystarczy RAM ({advice.RamGb} GB) - tweak nie jest potrzebny"
                    : $"enough RAM ({advice.RamGb} GB) - tweak usually unnecessary";
            if (advice.BlockAutoDrivers)
                advice.ReasonDrivers = pl
                    ? "wykryto dGPU - nie pozwól Windows nadpisać pakietu NVIDIA/AMD"
                    : "discrete GPU detected - stop Windows overwriting vendor drivers";
            else
                advice.ReasonDrivers = pl
                    ? "brak dGPU / głównie iGPU - blokada mniej krytyczna"
                    : "no discrete GPU / iGPU - block less critical";
            // FastStartupEnabled is true only for a laptop without a discrete GPU, matching the
            // "laptop + iGPU" wording.
            if (advice.FastStartupEnabled)
                advice.ReasonFastStartup = pl
                    ? "laptop + iGPU - szybsze wstawanie po uśpieniu"
                    : "laptop + iGPU - faster resume from sleep";
            else
            {
                advice.ReasonFastStartup = pl
                    ? "PC do gier - czystszy cold boot bez półśpiących sterowników"
                    : "gaming PC - cleaner cold boot without half-asleep drivers";
                // Only Windows 11 desktops get the Modern Standby note; laptops with a discrete
                // GPU keep the base text.
                if (advice.IsWindows11 && !advice.IsLaptop)
                    advice.ReasonFastStartup += pl
                        ? " · Win11 desktop często Modern Standby - Fast Startup mało daje"
                        : " · Win11 desktop often uses Modern Standby - Fast Startup rarely helps";
            }
            advice.ReasonGameDvr = pl
                ? "Game Bar/DVR potrafi zabrać FPS i dodać latencję"
                : "Game Bar/DVR can cost FPS and add latency";
            if (advice.RecallOff)
                advice.ReasonRecall = pl
                    ? "Win11 Recall robi zrzuty pulpitu pod AI - wyłącz ręcznie (pełna optymalizacja tego nie rusza)"
                    : "Win11 Recall takes desktop snapshots for AI - turn off manually (Optimize All skips this)";
            else
                advice.ReasonRecall = pl
                    ? "Recall nie ma w tym systemie"
                    : "Recall is not installed on this PC";
            advice.ReasonWidgets = pl
                ? "Widżety / Wiadomości i zainteresowania - mniej DWM i sieci w tle"
                : "Widgets / News and interests - less DWM and background network";
            if (advice.CopilotButtonOff)
                advice.ReasonCopilotButton = pl
                    ? "przycisk Copilot na pasku - mniej UI, bez zrzutów Recall"
                    : "Copilot taskbar button - less UI, not Recall snapshots";
            else
                advice.ReasonCopilotButton = pl
                    ? "Windows 10 - brak przycisku Copilot"
                    : "Windows 10 - no Copilot taskbar button";
            advice.ReasonSearchHighlights = pl
                ? "podświetlenia wyszukiwania i Bing w Start - mniej telemetrii"
                : "Search Highlights and Bing in Start - less search telemetry";
            advice.ReasonDeliveryOpt = pl
                ? "Delivery Optimization P2P - mniej uploadu aktualizacji w tle"
                : "Delivery Optimization P2P - less background upload of updates";
            if (advice.GameMode)
            {
                advice.ReasonGameMode = pl
                    ? $"CPU ma {advice.LogicalProcessors} wątków - Game Mode ma sens"
                    : $"{advice.LogicalProcessors} threads - Game Mode is worthwhile";
                if (advice.IsWindows11)
                    advice.ReasonGameMode += pl
                        ? " · na Win11 lepiej trzyma priorytet gry"
                        : " · on Win11 it holds game priority more reliably";
            }
            else
            {
                advice.ReasonGameMode = pl
                    ? "bardzo słaby CPU - Game Mode mało daje"
                    : "very weak CPU - Game Mode rarely helps";
                // When the old-build rule disabled Game Mode, this replaces the weak-CPU text,
                // since that rule can fire even with many threads.
                if (!advice.IsWindows11 && advice.WindowsBuild > 0 && advice.WindowsBuild < 19041)
                    advice.ReasonGameMode = pl
                        ? "Win10 przed 2004 - Game Mode bywa niestabilny"
                        : "Win10 before 2004 - Game Mode can be unstable";
            }
            advice.ReasonTransfer = pl
                ? "oddaje headroom QoS grom i downloadom"
                : "frees QoS reserved bandwidth for games/downloads";
            // The only reason block that changes a toggle: when NetworkPathKind does not allow the
            // LAN-only tweak, the RemoveTransferLimit set true in Analyze is cleared.
            if (!NetworkPathKind.AllowLanOnlyNetTweak())
            {
                advice.RemoveTransferLimit = false;
                advice.ReasonTransfer = pl
                    ? "pomijane na samym Wi-Fi - QoS bezprzewodowe działa inaczej; podłącz Ethernet"
                    : "skipped on Wi-Fi-only - wireless QoS behaves differently; use Ethernet";
            }
            else if (!advice.IsWindows11)
                advice.ReasonTransfer += pl
                    ? " · na Win10 rezerwa QoS bywa bardziej odczuwalna"
                    : " · on Win10 the QoS reserve is often more noticeable";
            if (advice.HasDiscreteGpu)
                advice.ReasonHags = pl
                    ? "opcjonalnie na dGPU - restart, nie rusza FACEIT"
                    : "optional on dGPU - reboot, does not affect FACEIT";
            else
                advice.ReasonHags = pl
                    ? "na iGPU zwykle bez zysku - zostaw WYŁ"
                    : "little gain on iGPU - leave OFF";
            advice.ReasonUsb = pl
                ? "mysz/klawiatura USB bez usypiania portu"
                : "keeps USB mice/keyboards from sleeping";
            advice.ReasonVbs = pl
                ? "FACEIT często wymaga Memory Integrity WŁ - nie wyłączaj"
                : "FACEIT often requires Memory Integrity ON - do not disable";

            // The hardware profile is appended only to the telemetry reason, so it appears once
            // rather than on every reason.
            if (!string.IsNullOrWhiteSpace(summary))
            {
                string profitcap = pl ? "Profil: " : "Profile: ";
                advice.ReasonTelemetry = advice.ReasonTelemetry + " · " + profitcap + summary;
            }
        }

        /// <summary>Total RAM in GB from the first '|' section of the RAM info (';'-separated modules).</summary>
        public static bool TryParseRamGb(string raminfo, out int totalGb)
        {
            // Example: "8GB;8GB|..." splits its first section into two 8 GB modules for a total of
            // 16; a single value like "16GB" or "16" parses directly.
            totalGb = 0;
            if (string.IsNullOrWhiteSpace(raminfo))
                return false;
            string[] sections = raminfo.Split('|');
            if (sections.Length == 0)
                return false;
            string head = sections[0];
            // Any "NULL" text in the first section, in any letter case, rejects the whole input.
            if (string.IsNullOrWhiteSpace(head) ||
                head.IndexOf("NULL", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (head.Contains(";"))
            {
                string[] parts = head.Split(';');
                foreach (string part in parts)
                {
                    // Module parts must contain "GB"; others are skipped, so "8GB;abc" totals 8.
                    if (string.IsNullOrWhiteSpace(part) || !part.Contains("GB"))
                        continue;
                    // Invariant culture with NumberStyles.Integer accepts only whole numbers, so a
                    // part like "7.9GB" is skipped and lowers the total.
                    if (int.TryParse(part.Replace("GB", "").Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out int gb))
                        totalGb += gb;
                }
            }
            else if (!int.TryParse(head.Replace("GB", "").Trim(),
                         NumberStyles.Integer,
                         CultureInfo.InvariantCulture,
                         out totalGb))
                return false;

            // A zero or negative total reports failure, so a true result always carries a positive
            // size; on false, totalGb may still hold a non-positive value.
            return totalGb > 0;
        }

        /// <summary>Read Windows 10/11 build from registry (11 = build 22000+).</summary>
        private static void DetectWindows(out int build, out string displayVersion, out bool isWin11, out string label)
        {
            // Defaults are set first, so a missing key or a registry exception returns build 0, an
            // empty version and the label "Windows".
            build = 0;
            displayVersion = string.Empty;
            isWin11 = false;
            label = "Windows";
            try
            {
                using RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
                if (k == null)
                    return;
                string buildText = Convert.ToString(k.GetValue("CurrentBuild"), CultureInfo.InvariantCulture)
                                   ?? Convert.ToString(k.GetValue("CurrentBuildNumber"), CultureInfo.InvariantCulture);
                // A non-numeric or missing build stays 0, which Analyze and FillReasons treat as
                // unknown in their build checks.
                if (!int.TryParse(buildText, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out build))
                    build = 0;
                displayVersion = Convert.ToString(k.GetValue("DisplayVersion"), CultureInfo.InvariantCulture) ?? string.Empty;
                // ReleaseId is read when DisplayVersion is empty or whitespace.
                if (string.IsNullOrWhiteSpace(displayVersion))
                    displayVersion = Convert.ToString(k.GetValue("ReleaseId"), CultureInfo.InvariantCulture) ?? string.Empty;
                displayVersion = displayVersion.Trim();
            }
            catch
            {
                return;
            }

            // Windows 11 baseline build is 22000.
            isWin11 = build >= 22000;
            // A key that opened but gave no usable build yields "Windows 10+" with isWin11 false,
            // so adjustments meant only for Windows 11 are skipped.
            if (build <= 0)
            {
                label = "Windows 10+";
                return;
            }

            // Example: build 19045 with display version "22H2" gives "Windows 10 22H2"; an empty
            // version leaves just "Windows 10".
            label = isWin11 ? "Windows 11" : "Windows 10";
            if (!string.IsNullOrWhiteSpace(displayVersion))
                label = label + " " + displayVersion;
        }
    }
}
