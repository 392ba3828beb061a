using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using lanneren.Engine.Management;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services.Config;

/// <summary>
/// The checks before a run: Windows settings that skew a measurement, the BIOS guide's rows as tips,
/// and the background programs that could go on PRO's pause (suspend) list.
/// </summary>
internal static class ConfigPrecheck
{
    private static string PauseKey => ProDataVault.ListKeys.AddonSuspendProcessList;

    private static string L(string key) => lanneren.Core.LangExtension.Get(key, null);

    /// <summary>Windows-side tips: power source, Game Mode, GPU scheduling and the amount of RAM.</summary>
    public static List<PcTip> SystemTips(ConfigDiagnosis d)
    {
        var tips = new List<PcTip>();
        if (d.Laptop)
            tips.Add(new PcTip(L("cfg_d_machine"), L(d.OnBattery ? "cfg_on_battery" : "cfg_on_ac"), L("cfg_on_ac"), L("cfg_q_ac_hint"),
                d.OnBattery ? TipLevel.Change : TipLevel.Ok));
        bool? gameMode = SysOptReg.Dword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled") is int gm ? gm != 0 : null;
        tips.Add(new PcTip(L("cfg_chip_gamemode"), gameMode == null ? "-" : L(gameMode.Value ? "cfg_chg_on" : "cfg_chg_off"), L("cfg_chg_on"), "",
            gameMode == null ? TipLevel.Unknown : gameMode.Value ? TipLevel.Ok : TipLevel.Test));
        int? hags = SysOptReg.Dword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
        tips.Add(new PcTip("HAGS", hags == null ? "-" : L(hags == 2 ? "cfg_chg_on" : "cfg_chg_off"), L("cfg_chg_on"), "",
            hags == null ? TipLevel.Missing : hags == 2 ? TipLevel.Ok : TipLevel.Consider));
        if (d.RamGb > 0)
            tips.Add(new PcTip(L("ram"), d.RamGb + " GB", "16 GB", "", d.RamGb < 16 ? TipLevel.Consider : TipLevel.Ok));
        if (d.Ram != null && d.Ram.Level != TipLevel.Ok)
            tips.Add(new PcTip(L("ram"), d.Ram.Slots.Count(s => s.Filled) + " × " + (d.Ram.Slots.FirstOrDefault(s => s.Filled)?.Gb ?? 0) + " GB",
                "", string.Format(L(d.Ram.Key), d.Ram.Args.Split('|')), d.Ram.Level == TipLevel.Change ? TipLevel.Wrong : TipLevel.Consider));
        return tips;
    }

    /// <summary>The BIOS guide's rows as tips: green is fine, yellow worth a look, red wrong, unread unknown.</summary>
    public static List<PcTip> BiosTips(BiosGuideReport report)
        => report.Rows.Select(r => new PcTip(r.Name, r.Current, r.Recommended, r.Hint, r.Status switch
        {
            BiosGuideStatus.Green => TipLevel.Ok,
            BiosGuideStatus.Yellow => TipLevel.Consider,
            BiosGuideStatus.Red => TipLevel.Wrong,
            _ => TipLevel.Unknown,
        })).ToList();

    /// <summary>Whether PRO's pause list is switched on.</summary>
    public static bool PauseListOn() => (Microsoft.UI.Xaml.Application.Current as App)?.suspend_list_onoff == true;

    /// <summary>Background programs worth pausing during a game: the "consider" group, with the ones
    /// already on the pause list marked; heavy ones are suggested by default.</summary>
    public static List<BgPick> Candidates(ConfigDiagnosis d, bool pro)
    {
        var onList = new HashSet<string>(PauseList(), StringComparer.OrdinalIgnoreCase);
        return d.Background.Where(p => p.Group == BgGroup.Consider)
            .Select(p => new BgPick(p, onList.Contains(p.Name), false, pro && (p.MemMb >= 500 || p.CpuPct >= 3),
                p.CpuPct >= 3 ? "cpu" : p.MemMb >= 500 ? "ram" : "idle"))
            .ToList();
    }

    /// <summary>Adds the names to the pause list (saved, and live in the app); returns the names that were new.</summary>
    public static List<string> AddToPauseList(List<string> names)
    {
        var list = PauseList();
        var added = names.Where(n => !string.IsNullOrWhiteSpace(n) && !list.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (added.Count == 0) return added;
        list.AddRange(added);
        ProDataVault.SetList(PauseKey, string.Join(";", list));
        if (Microsoft.UI.Xaml.Application.Current is App app) app.suspend = list;
        return added;
    }

    private static List<string> PauseList()
        => (ProDataVault.GetList(PauseKey) ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
}
