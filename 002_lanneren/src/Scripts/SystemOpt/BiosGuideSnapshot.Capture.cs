using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using lanneren.Core;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The BIOS guide's read-only snapshot of this PC: board and firmware, CPU, memory timings and
/// modules, PBO limits, clocks, rails, fans and the firmware switches Windows can see (Secure Boot,
/// virtualization, IOMMU, ReBAR, the memory profile, the integrated GPU). Rows use the ids the BIOS
/// page sorts on (board, bios, cpu, timings, pbo, modules*, fan*, rail*, clock*, secure, virt, igpu,
/// xmp, iommu, rebar, update); values are "·"-separated "label value" bits.
/// </summary>
public static partial class BiosGuideSnapshot
{
    private static string L(string key) => LangExtension.Get(key, null);
    private static string Inv(double v, string f = "0") => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>Reads everything it can; a part that cannot be read comes back as an Unread row.</summary>
    public static BiosGuideReport Capture()
    {
        var rows = new List<BiosGuideRow>();
        bool amd = BiosGuideWindowsReads.IsAmdCpu();
        bool pawn = PawnIoInstaller.IsInstalled();
        bool uefi = TryIsUefi(out _);

        var (maker, product) = Wmi2("SELECT Manufacturer, Product FROM Win32_BaseBoard", "Manufacturer", "Product");
        rows.Add(Row("board", "", (maker + " " + product).Trim(), BiosGuideStatus.Green));
        var (biosVer, biosDate) = Wmi2("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", "SMBIOSBIOSVersion", "ReleaseDate");
        string date = biosDate.Length >= 8 ? biosDate[..4] + "-" + biosDate.Substring(4, 2) + "-" + biosDate.Substring(6, 2) : "";
        rows.Add(Row("bios", "", string.Join(" · ", new[] { biosVer, date }.Where(x => x.Length > 0)), BiosGuideStatus.Green));

        var pkg = BiosGuideWindowsReads.ReadCpuPackage();
        // "name · detail": the BIOS page and the diagnosis split the CPU text at the first middle dot.
        rows.Add(new BiosGuideRow { Id = "cpu", Name = L("bios_row_cpu"),
            Current = string.Join(" · ", new[] { pkg.Name ?? "", pkg.Detail ?? "" }.Where(x => x.Length > 0)),
            Status = string.IsNullOrEmpty(pkg.Name) ? BiosGuideStatus.Unread : BiosGuideStatus.Green });

        AmdUmcTimings? umc = null;
        if (pawn)
            try { umc = amd ? AmdUmcTimingsReader.TryRead() : IntelImcTimingsReader.TryRead(); } catch { }
        if (umc != null)
            rows.Add(new BiosGuideRow
            {
                Id = "timings", Name = L("bios_row_timings"), Current = umc.Primary, Status = BiosGuideStatus.Green,
                Hint = string.Join(" · ", new[]
                {
                    umc.FrequencyMt > 0 ? Inv(umc.FrequencyMt) + " MT/s" : "",
                    "tRC " + umc.RC, "tRFC " + umc.RFC, "tREFI " + umc.REFI, "tRRD_S " + umc.RRDS, "tRRD_L " + umc.RRDL,
                    "tFAW " + umc.FAW, "tWR " + umc.WR, "tCWL " + umc.CWL, "CR " + (umc.Cmd2T == 0 ? "1T" : "2T"),
                }.Where(x => x.Length > 0)),
            });
        else rows.Add(Row("timings", L("bios_row_timings"), "", BiosGuideStatus.Unread));

        AmdPboSnapshot? pbo = null;
        if (amd && pawn)
            try { pbo = AmdSmuPowerReader.Snapshot; } catch { }
        if (pbo is { Limits.Length: > 0 })
            rows.Add(Row("pbo", L("bios_row_pbo"), string.Join(" · ", pbo.Limits.Select(s => s.Label + " " + s.Text)), BiosGuideStatus.Green));

        RamIdentityReport ram;
        try { ram = RamIdentityReader.GetCachedOrWmi(); } catch { ram = RamIdentityReader.Empty(); }
        int m = 0;
        foreach (var mod in ram.Modules)
            rows.Add(new BiosGuideRow
            {
                Id = "modules" + (m++).ToString(CultureInfo.InvariantCulture),
                Name = string.Join(" · ", new[] { mod.Slot, (mod.ModuleMaker + " " + mod.PartNumber).Trim() }.Where(x => x.Length > 0)),
                Current = string.Join(" · ", new[] { mod.DramMaker + (mod.Die.Length > 0 ? " " + mod.Die : ""), mod.DensityText, mod.Profiles,
                    mod.ConfiguredMhz > 0 ? mod.ConfiguredMhz.ToString(CultureInfo.InvariantCulture) + " MHz" : "" }.Select(x => x.Trim()).Where(x => x.Length > 0)),
                Status = BiosGuideStatus.Green,
            });

        var clocks = Safe(BiosGuideWindowsReads.ReadCpuClocks);
        if (clocks.LiveMhz > 0) rows.Add(Row("clock-now", L("bios_clock_now"), clocks.LiveMhz + " MHz", BiosGuideStatus.Green));
        if (clocks.PeakMhz > 0) rows.Add(Row("clock-peak", L("bios_clock_peak"), clocks.PeakMhz + " MHz", BiosGuideStatus.Green));
        int r = 0;
        foreach (var (name, value) in Safe(BiosGuideWindowsReads.ReadVoltageRails) ?? new())
            rows.Add(Row("rail" + (r++).ToString(CultureInfo.InvariantCulture), name, value, BiosGuideStatus.Green));
        int f = 0;
        foreach (var fan in Safe(BiosGuideWindowsReads.ReadFans) ?? new())
            if (fan.Rpm is { } rpm)
                rows.Add(Row("fan" + (f++).ToString(CultureInfo.InvariantCulture), fan.Name,
                    rpm.ToString(CultureInfo.InvariantCulture) + " RPM" + (fan.Pwm is { } pwm ? " · " + pwm.ToString(CultureInfo.InvariantCulture) + " %" : ""), BiosGuideStatus.Green));

        int? secure = SysOptReg.Dword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        rows.Add(Row("secure", L("bios_row_secure"), secure == null ? "" : OnOff(secure == 1), secure == null ? BiosGuideStatus.Unread : secure == 1 ? BiosGuideStatus.Green : BiosGuideStatus.Yellow));
        bool? virt = ReadVirtualization();
        rows.Add(Row("virt", "SVM / VT-x", virt == null ? "" : OnOff(virt.Value), virt == null ? BiosGuideStatus.Unread : virt.Value ? BiosGuideStatus.Green : BiosGuideStatus.Yellow));
        var iommu = BiosGuideWindowsReads.ReadIommu();
        rows.Add(Row("iommu", L("bios_row_iommu"), iommu.AcpiReadable ? (iommu.Table ?? OnOff(false)) : "",
            !iommu.AcpiReadable ? BiosGuideStatus.Unread : iommu.Table is { Length: > 0 } ? BiosGuideStatus.Green : BiosGuideStatus.Yellow));
        var rebar = BiosGuideWindowsReads.ReadRebar();
        rows.Add(Row("rebar", L("bios_row_rebar"), rebar.Known ? OnOff(rebar.Enabled) : "",
            !rebar.Known ? BiosGuideStatus.Unread : rebar.Enabled ? BiosGuideStatus.Green : BiosGuideStatus.Yellow));
        if (umc != null || ram.Modules.Count > 0)
        {
            bool xmp = lanneren.Services.BiosTune.BiosTuneIntel.XmpOn(umc, ram);
            rows.Add(Row("xmp", L("bios_row_xmp"), xmp ? "XMP / EXPO" : "JEDEC", xmp ? BiosGuideStatus.Green : BiosGuideStatus.Yellow));
        }
        var gpus = Safe(BiosGuideWindowsReads.ReadGpus) ?? new();
        bool igpu = gpus.Any(g => g.Kind is BiosGpuKind.AmdIgpu or BiosGpuKind.IntelIgpu);
        bool dgpu = gpus.Any(g => g.Kind is BiosGpuKind.Nvidia or BiosGpuKind.AmdDgpu or BiosGpuKind.IntelArc);
        if (igpu && dgpu)
            rows.Add(Row("igpu", L("bios_row_igpu"), string.Join(" · ", gpus.Where(g => g.Kind is BiosGpuKind.AmdIgpu or BiosGpuKind.IntelIgpu).Select(g => g.Name)), BiosGuideStatus.Yellow));
        string url = BiosGuideWindowsReads.VendorSupportUrl(maker);
        if (url.Length > 0) rows.Add(Row("update", L("bios_row_update"), url, BiosGuideStatus.Green));

        return new BiosGuideReport
        {
            Rows = rows, VendorUrl = url, HasPawnIo = pawn, NeedsPawnIo = !pawn, IsUefi = uefi, IsAmd = amd,
            Umc = umc!, Ram = ram, Pbo = pbo!,
        };
    }

    /// <summary>What the page shows when the read failed: the main rows, all unread.</summary>
    public static BiosGuideReport UnreadFallback()
    {
        bool amd = false, pawn = false;
        try { amd = BiosGuideWindowsReads.IsAmdCpu(); pawn = PawnIoInstaller.IsInstalled(); } catch { }
        var rows = new[] { ("cpu", "bios_row_cpu"), ("timings", "bios_row_timings"), ("modules", "bios_row_modules"), ("secure", "bios_row_secure"),
                ("iommu", "bios_row_iommu"), ("rebar", "bios_row_rebar"), ("xmp", "bios_row_xmp") }
            .Select(x => Row(x.Item1, L(x.Item2), "", BiosGuideStatus.Unread)).ToList();
        return new BiosGuideReport { Rows = rows, IsAmd = amd, HasPawnIo = pawn, NeedsPawnIo = !pawn, IsUefi = TryIsUefi(out _) };
    }

    private static BiosGuideRow Row(string id, string name, string current, BiosGuideStatus status)
        => new() { Id = id, Name = name, Current = current ?? "", Status = status, StatusText = status == BiosGuideStatus.Unread ? L("bios_unread") : "" };

    private static string OnOff(bool on) => L(on ? "cfg_chg_on" : "cfg_chg_off");

    private static T Safe<T>(Func<T> read)
    {
        try { return read(); } catch { return default!; }
    }

    private static (string, string) Wmi2(string query, string a, string b)
    {
        try
        {
            using var s = new ManagementObjectSearcher(query);
            foreach (ManagementObject o in s.Get())
                using (o) return ((Convert.ToString(o[a]) ?? "").Trim(), (Convert.ToString(o[b]) ?? "").Trim());
        }
        catch { }
        return ("", "");
    }

    /// <summary>Firmware virtualization (SVM / VT-x) as Windows reports it; null when unknown.</summary>
    private static bool? ReadVirtualization()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT VirtualizationFirmwareEnabled FROM Win32_Processor");
            foreach (ManagementObject o in s.Get())
                using (o) if (o["VirtualizationFirmwareEnabled"] is bool b) return b;
        }
        catch { }
        return null;
    }
}
