/*
 * Holds the private state types the runner uses while it adjusts settings. Origin snapshots what
 * was active beforehand. Cfg models one candidate combination of settings, which option ids edit,
 * compare and roll back per group. LogicalProcInfo is a fixed-layout struct for native interop.
 */
namespace lanneren.Services;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Xaml;
using lanneren.Engine;
using lanneren.Engine.Management;

internal static partial class ProSeekRunner
{
    private sealed partial record SvcUnit;

    private sealed class Origin
    {
        public bool ProOn;
        public bool BasicOn;
        public SeekSysTweaks.GameModeState GameMode;
        public string Plan = "";

        /// <summary>
        /// ProOn is set when either a pro engine is running or the optimizePro flag is on; GameMode
        /// is not captured here and keeps its default.
        /// </summary>
        public static Origin Capture(App app) => new()
        {
            ProOn = OptimizeRunner.HasActiveProEngine(app) || app.optimizePro,
            BasicOn = app.optimize,
            Plan = ActivePlan()
        };
    }

    private sealed class Cfg
    {
        public string Level = "Normal";
        public bool Timer;
        public bool Focus;
        public string Cores = "cores-off";
        public bool ShellOff;
        public bool CpuMin;
        public bool Standby;

        public static Cfg Neutral() => new();

        /// <summary>
        /// Level falls back to "AboveNormal" only when GamePriority is on with a blank level; with
        /// GamePriority off it is "Normal" whatever level is stored.
        /// </summary>
        public static Cfg From(lanneren.Engine.Management.ProSettingsSnapshot s) => new()
        {
            Level = s.GamePriority
                ? (string.IsNullOrWhiteSpace(s.GamePriorityLevel) ? "AboveNormal" : s.GamePriorityLevel)
                : "Normal",
            Timer = s.KernelTimer,
            Focus = s.FocusAssist,
            Cores = s.Affinity ? "cores-saved" : "cores-off",
            ShellOff = s.ExplorerExe,
            CpuMin = s.CpuMinState,
            Standby = s.StandbyPurge
        };

        /// <summary>
        /// A shallow clone is enough because every field is a bool or an immutable string.
        /// </summary>
        public Cfg Copy() => (Cfg)this.MemberwiseClone();

        /// <summary>
        /// Applies id to a copy and compares all seven fields, so true means id changes nothing,
        /// e.g. "timer-on" while Timer is already true; unrecognised ids also return true.
        /// </summary>
        public bool SameWith(string id)
        {
            Cfg t = Copy();
            t.Set(id);
            return t.Level == Level && t.Timer == Timer && t.Focus == Focus && t.Cores == Cores
                && t.ShellOff == ShellOff && t.CpuMin == CpuMin && t.Standby == Standby;
        }

        /// <summary>
        /// Group names are the prefixes of the Set ids; an unknown group leaves this instance
        /// unchanged.
        /// </summary>
        public void Revert(string group, Cfg from)
        {
            switch (group)
            {
                case "prio": Level = from.Level; break;
                case "timer": Timer = from.Timer; break;
                case "focus": Focus = from.Focus; break;
                case "cores": Cores = from.Cores; break;
                case "shell": ShellOff = from.ShellOff; break;
                case "cpumin": CpuMin = from.CpuMin; break;
                case "standby": Standby = from.Standby; break;
            }
        }

        public void Set(string id)
        {
            switch (id)
            {
                case "prio-normal": Level = "Normal"; break;
                case "prio-above": Level = "AboveNormal"; break;
                case "prio-high": Level = "High"; break;
                case "timer-off": Timer = false; break;
                case "timer-on": Timer = true; break;
                case "focus-off": Focus = false; break;
                case "focus-on": Focus = true; break;
                case "shell-off": ShellOff = true; break;
                case "shell-on": ShellOff = false; break;
                case "cpumin-off": CpuMin = false; break;
                case "cpumin-on": CpuMin = true; break;
                case "standby-on": Standby = true; break;
                case "standby-off": Standby = false; break;
                default:
                    // Any id starting with "cores-" is kept verbatim, so Cores is not limited to
                    // cores-off and cores-saved.
                    if (id.StartsWith("cores-", StringComparison.Ordinal)) Cores = id;
                    break;
            }
        }
    }

    /// <summary>
    /// Sequential layout keeps the declared field order for native marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LogicalProcInfo
    {
        public UIntPtr Mask;
        public int Relationship;
        public long Reserved1, Reserved2;
    }
}
