using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>Repair after a custom OS (AtlasOS, ReviOS, ...): finds the Windows defaults such builds turn off
    /// (printer, Bluetooth, updates, CPU idle) and brings them back. Every change is recorded in the tweak history.</summary>
    public static class CustomOsRepair
    {
        /// <summary>One changed default: id ("svc:Name" or "power:idle"), PL and EN text, and whether the app can restore it.</summary>
        public sealed record Finding(string Id, string Pl, string En, bool Fixable);

        private const string Services = @"SYSTEM\CurrentControlSet\Services\";

        // Service, Windows default start type (2 automatic, 3 manual), PL and EN name.
        private static readonly (string Name, int Start, string Pl, string En)[] Defaults =
        {
            ("Spooler",  2, "Drukarka (Bufor wydruku)",        "Printer (Print Spooler)"),
            ("bthserv",  3, "Bluetooth",                        "Bluetooth"),
            ("wuauserv", 3, "Windows Update",                   "Windows Update"),
            ("UsoSvc",   2, "Aktualizacje (Update Orchestrator)", "Updates (Update Orchestrator)"),
        };

        // Names the custom builds put in the OEM information or the registered organisation.
        private static readonly (string Mark, string Name)[] Builds =
        {
            ("atlas", "AtlasOS"), ("revi", "ReviOS"), ("revision", "ReviOS"), ("vain", "VainOS"),
            ("tiny11", "Tiny11"), ("ghost spectre", "Ghost Spectre"), ("kernelos", "KernelOS"),
        };

        /// <summary>The custom build's name, or null when none of the known names is found.</summary>
        public static string BuildName()
        {
            using var oem = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\OEMInformation");
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return MatchBuild(oem?.GetValue("Manufacturer") as string, oem?.GetValue("Model") as string,
                              nt?.GetValue("RegisteredOrganization") as string, nt?.GetValue("RegisteredOwner") as string);
        }

        internal static string MatchBuild(params string[] values)
        {
            foreach (string v in values)
            {
                if (string.IsNullOrWhiteSpace(v)) continue;
                foreach (var (mark, name) in Builds)
                    if (v.Contains(mark, StringComparison.OrdinalIgnoreCase)) return name;
            }
            return null;
        }

        /// <summary>The changed defaults, empty when everything is as Windows ships it.</summary>
        public static List<Finding> Detect()
        {
            var list = new List<Finding>();
            foreach (var d in Defaults)
            {
                var f = ServiceFinding(d.Name, SysOptReg.Dword(Registry.LocalMachine, Services + d.Name, "Start"), d.Pl, d.En);
                if (f != null) list.Add(f);
            }
            if (IdleDisabled()) list.Add(new Finding("power:idle", "Procesor nie odpoczywa (wyłączony stan bezczynności)",
                                                     "CPU never idles (idle states turned off)", true));
            return list;
        }

        /// <summary>A disabled service (start 4) can be restored; a removed one (no Start value) cannot.</summary>
        internal static Finding ServiceFinding(string name, int? start, string pl, string en)
        {
            if (start == null) return new Finding("svc:" + name, pl + ": usługa usunięta", en + ": service removed", false);
            if (start == 4) return new Finding("svc:" + name, pl + ": wyłączone", en + ": turned off", true);
            return null;
        }

        /// <summary>Restores the findings; true when a restart is needed (a service start type changed).</summary>
        public static bool Fix(List<Finding> findings)
        {
            bool restart = false;
            foreach (Finding f in findings)
            {
                if (!f.Fixable) continue;
                if (f.Id == "power:idle")
                {
                    SysCmd.Run("powercfg.exe", "/setacvalueindex scheme_current sub_processor IDLEDISABLE 0", out _, 15000);
                    SysCmd.Run("powercfg.exe", "/setdcvalueindex scheme_current sub_processor IDLEDISABLE 0", out _, 15000);
                    SysCmd.Run("powercfg.exe", "/setactive scheme_current", out _, 15000);
                    TweakSnapshot.Record("CustomOsRepair.idle", "idle=off", "idle=" + (IdleDisabled() ? "off" : "on"));
                    continue;
                }
                foreach (var d in Defaults)
                {
                    if (f.Id != "svc:" + d.Name) continue;
                    SysOptReg.WriteDword(Registry.LocalMachine, Services + d.Name, "Start", d.Start);
                    TweakSnapshot.Record("CustomOsRepair." + d.Name, "start=4", "start=" + d.Start);
                    restart = true;
                }
            }
            return restart;
        }

        // IDLEDISABLE of the active plan: "Current AC Power Setting Index: 0x00000001" means idle is off.
        private static bool IdleDisabled()
        {
            if (SysCmd.Run("powercfg.exe", "/qh scheme_current sub_processor IDLEDISABLE", out string output, 15000) != 0) return false;
            foreach (string line in output.Split('\n'))
                if (line.Contains("Current AC Power Setting Index", StringComparison.OrdinalIgnoreCase))
                    return line.TrimEnd().EndsWith("1", StringComparison.Ordinal);
            return false;
        }
    }
}
