using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Engine
{
    /// <summary>
    /// Reading half: the app's hardware info strings (CPU "name|maxMHz|cores|threads|socket|pc",
    /// RAM "sizes|banks|channels|speeds|makers|parts|base speeds|voltages", GPU "makers|drivers|models",
    /// lists ';'-separated, "NULL" when unread), laptop and Memory Integrity detection, and the quiz.
    /// </summary>
    public static partial class SystemOptimizeHardwareAdvisor
    {
        /// <summary>Advice from the hardware the app collected; without an App or its CPU info (nothing
        /// collected yet), from <see cref="Analyze()"/>.</summary>
        public static SystemOptimizeAdvice AnalyzeFromApp()
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app || string.IsNullOrWhiteSpace(app.CPUInfo))
                return Analyze();
            TryParseRamGb(app.RAMInfo, out int ramGb);
            return Analyze(ramGb, app.CPUInfo ?? "", app.GPUInfo ?? "", app.RAMInfo ?? "");
        }

        /// <summary>Advice from a WMI read of this PC (no app data needed).</summary>
        public static SystemOptimizeAdvice Analyze()
        {
            var hw = HwProfile.Current;
            string cpu = $"{(string.IsNullOrWhiteSpace(hw.CpuName) ? "NULL" : hw.CpuName)}|NULL|NULL|{hw.Threads}";
            string gpu = $"NULL|NULL|{(string.IsNullOrWhiteSpace(hw.GpuName) ? "NULL" : hw.GpuName)}";
            return Analyze(hw.RamGb, cpu, gpu, "");
        }

        /// <summary>
        /// Folds the quiz into the advice: a kernel anti-cheat game (FACEIT, Valorant, other) keeps
        /// Memory Integrity on; otherwise it goes off only when the user allowed it and it is on now.
        /// HAGS is offered on a discrete GPU where Windows supports it.
        /// </summary>
        public static void ApplyQuiz(SystemOptimizeAdvice advice, SystemOptimizeQuizAnswers answers)
        {
            if (advice == null) return;
            bool pl = false;
            try { pl = string.Equals((Microsoft.UI.Xaml.Application.Current as App)?.language, "pl-PL", StringComparison.OrdinalIgnoreCase); }
            catch { pl = false; }
            bool kernelAc = answers != null && (answers.PlaysFaceit || answers.PlaysValorant || answers.PlaysOtherKernelAc);
            advice.VbsDisable = answers != null && answers.AllowVbsDisable && !kernelAc && advice.MemoryIntegrityOn;
            advice.Hags = advice.HasDiscreteGpu && HagsOptimization.IsSupported();
            advice.ProfileLabel = kernelAc
                ? (pl ? "Profil: gry z kernel anti-cheat (bezpieczny)" : "Profile: kernel anti-cheat games (safe)")
                : (pl ? "Profil: maksymalna wydajność" : "Profile: maximum performance");
        }

        /// <summary>The quiz's first step: what was detected, one fact a line.</summary>
        public static string FormatHardwareReport(SystemOptimizeAdvice hw)
        {
            if (hw == null) return string.Empty;
            string Or(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s;
            return string.Join(Environment.NewLine, new[]
            {
                Or(hw.WindowsLabel),
                "CPU: " + Or(hw.CpuName) + (hw.LogicalProcessors > 0 ? $" ({hw.LogicalProcessors} thr" + (hw.CpuMaxMhz > 0 ? $", {hw.CpuMaxMhz} MHz)" : ")") : ""),
                "GPU: " + Or(hw.GpuName) + (hw.HasDiscreteGpu ? " (dGPU)" : " (iGPU)"),
                "RAM: " + (hw.RamGb > 0 ? hw.RamGb + " GB" : "-") + (hw.RamSpeedMhz > 0 ? $" (~{hw.RamSpeedMhz} MHz)" : ""),
                hw.IsLaptop ? "Laptop" : "Desktop",
                "Memory Integrity: " + (hw.MemoryIntegrityOn ? "ON" : "OFF"),
            });
        }

        private static string[] Parts(string info) => (info ?? string.Empty).Split('|');

        private static string Field(string info, int index)
        {
            var parts = Parts(info);
            if (index >= parts.Length) return string.Empty;
            string v = parts[index].Trim();
            return v.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? string.Empty : v;
        }

        private static int FieldInt(string info, int index) =>
            int.TryParse(Field(info, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0 ? v : 0;

        private static string ParseCpuName(string cpuInfo) => Field(cpuInfo, 0);

        private static int ParseCpuMaxMhz(string cpuInfo) => FieldInt(cpuInfo, 1);

        private static int ParseCpuThreads(string cpuInfo) => FieldInt(cpuInfo, 3);

        /// <summary>Average of the modules' speeds (MHz); 0 when none reads.</summary>
        private static int ParseAvgRamSpeedMhz(string ramInfo)
        {
            var speeds = Field(ramInfo, 3).Split(';')
                .Select(s => int.TryParse(s.Replace("MHz", "", StringComparison.OrdinalIgnoreCase).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0)
                .Where(v => v > 0)
                .ToList();
            return speeds.Count == 0 ? 0 : (int)Math.Round(speeds.Average());
        }

        private static string[] GpuModels(string gpuInfo) =>
            Field(gpuInfo, 2).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0 && !s.Equals("NULL", StringComparison.OrdinalIgnoreCase)).ToArray();

        /// <summary>The first discrete GPU model, else the first model.</summary>
        private static string ParseGpuName(string gpuInfo)
        {
            var models = GpuModels(gpuInfo);
            return models.FirstOrDefault(IsDiscreteModel) ?? models.FirstOrDefault() ?? string.Empty;
        }

        private static bool HasDiscreteGpu(string gpuInfo) => GpuModels(gpuInfo).Any(IsDiscreteModel);

        /// <summary>NVIDIA, Radeon RX/Pro and Intel Arc are discrete; Intel HD/UHD/Iris and plain "Radeon Graphics" are not.</summary>
        private static bool IsDiscreteModel(string model)
        {
            if (model.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || model.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
                return true;
            if (model.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                return model.Contains("Arc", StringComparison.OrdinalIgnoreCase);
            if (model.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || model.Contains("AMD", StringComparison.OrdinalIgnoreCase))
                return model.Contains(" RX", StringComparison.OrdinalIgnoreCase) || model.Contains("Pro W", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>A battery is present.</summary>
        private static bool DetectLaptop()
        {
            try { return HwProfile.Current.OnBattery; }
            catch { return false; }
        }

        /// <summary>Memory Integrity (HVCI) is on: its scenario key says Enabled=1.</summary>
        private static bool TryIsMemoryIntegrityOn()
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", false);
                return k?.GetValue("Enabled") is int v && v == 1;
            }
            catch
            {
                return false;
            }
        }
    }
}
