using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.Bench;

namespace lanneren.Services;

/// <summary>
/// Captura SOLO-LECTURA de los timings y ajustes que el BIOS está usando AHORA mismo, para la página de
/// "amigos". No escribe NADA.
///   · Siempre: WMI (velocidad, tipo, XMP), kit de RAM y lecturas del sistema (firmware, Secure Boot,
///     virtualización, ReBar, HAGS).
///   · Con PawnIO: timings del controlador de memoria, LHM (voltajes y timings Intel) y PMIC.
///   · AMD: además los límites PBO del SMU.
/// Ningún campo se inventa — si no se leyó, no se envía.
/// </summary>
internal static class FriendsBiosReader
{
    /// <summary>Snapshot de lo que arranca AHORA. Siempre devuelve el contrato v1; lo que no se pueda
    /// leer se omite, no se rellena.</summary>
    public static System.Collections.Generic.Dictionary<string, object?> Capture()
    {
        bool pio = Safe(() => PawnIoInstaller.IsInstalled());
        bool amd = Safe<bool>(BiosGuideWindowsReads.IsAmdCpu);
        // Intel is decided only when the CPU is not AMD, and from the name text, so "cpu" is never
        // both.
        bool intel = !amd && Safe(() =>
            (HwProfile.Current.CpuName ?? "").Contains("Intel", StringComparison.OrdinalIgnoreCase));
        var ram = new System.Collections.Generic.Dictionary<string, object?>();
        var pbo = new System.Collections.Generic.Dictionary<string, object?>();
        var snap = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["v"] = 1,
            ["pawn"] = pio,
            ["cpu"] = amd ? "amd" : intel ? "intel" : "other",
            ["fw"] = Firmware(),
            ["sb"] = SecureBoot(),
            ["virt"] = Virtualization(),
            ["rebar"] = Rebar(),
            ["hags"] = Hags(),
            ["ram"] = ram,
            ["pbo"] = pbo,
        };
        // WMI: NO necesita PawnIO → se lee SIEMPRE.
        try { ReadRamWmi(ram); } catch (Exception) { }
        try
        {
            var (kit, ic) = BenchRanking.RamKit();
            if (kit.Length > 0) ram["kit"] = kit;
            if (ic.Length > 0) ram["ic"] = ic;
        }
        catch (Exception) { }
        // The snapshot goes out complete with whatever WMI and the system reads gave; "ram" and
        // "pbo" are the same objects already placed in it, so later writes show up without
        // reinserting them.
        if (!pio)
        {
            // Sin PawnIO no hay lecturas de bajo nivel: solo lo de WMI y del sistema.
            return snap;
        }
        // This runs before the PMIC and LHM reads, so its timings and "mt" overwrite the WMI
        // values, and LHM only fills keys that are still missing. Moving it after ReadLhm would
        // change which source wins.
        try { ReadAmdTimings(ram); } catch (Exception) { }
        if (amd)
        {
            // PBO runs before ReadLhm so the SMU's SoC voltage takes "vsoc" first; LHM only writes
            // it if it is still absent.
            try { ReadAmdPbo(pbo, ram); } catch (Exception) { }
        }
        try { ReadLhm(ram, intel); } catch (Exception) { }
        // PMIC runs last, so its "vdd" replaces the DRAM voltage LHM wrote when a module has a
        // PMIC.
        try { ReadPmic(ram); } catch (Exception) { }
        return snap;
    }

    /// <summary>
    /// Any exception becomes default(T), so a failing probe gives false for bool instead of
    /// breaking the capture.
    /// </summary>
    private static T Safe<T>(Func<T> f)
    { try { return f(); } catch { return default!; } }

    /// <summary>uefi / legacy por GetFirmwareType.</summary>
    private static string? Firmware()
    {
        try
        {
            if (BiosFirmwareNative.GetFirmwareType(out uint t))
                return t switch { 1 => "legacy", 2 => "uefi", _ => null };
        }
        catch { /* muro kernel32 */ }
        return null;
    }

    /// <summary>HKLM\…\SecureBoot\State\UEFISecureBootEnabled. null si no se sabe.</summary>
    private static bool? SecureBoot()
    {
        try
        {
            // The 64-bit view is opened explicitly so the key is read the same way from a 32-bit
            // process.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", false);
            var v = k?.GetValue("UEFISecureBootEnabled");
            // Only the value 1 counts as enabled; a missing key gives null, not false.
            return v == null ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture) == 1;
        }
        catch { return null; }
    }

    /// <summary>VT-x/AMD-V: hypervisor activo → true; si no, VirtualizationFirmwareEnabled del
    /// procesador. null = no se sabe.</summary>
    private static bool? Virtualization()
    {
        try
        {
            using (var cs = new System.Management.ManagementObjectSearcher(
                       "SELECT HypervisorPresent FROM Win32_ComputerSystem"))
            {
                foreach (System.Management.ManagementObject o in cs.Get())
                    if (o["HypervisorPresent"] is bool pres && pres) return true;
            }
            using var p = new System.Management.ManagementObjectSearcher(
                "SELECT VirtualizationFirmwareEnabled FROM Win32_Processor");
            foreach (System.Management.ManagementObject o in p.Get())
                if (o["VirtualizationFirmwareEnabled"] is bool fw) return fw;
        }
        catch { }
        return null;
    }

    /// <summary>ReBar/SAM. null si ninguna fuente contesta; tampoco se escribe nada aquí.</summary>
    private static bool? Rebar()
    {
        try
        {
            var h = BiosGuideWindowsReads.ReadRebar();
            return h.Known ? h.Enabled : null;
        }
        catch { return null; }
    }

    /// <summary>Programación de la GPU acelerada por hardware (HAGS).
    /// HKLM\…\GraphicsDrivers\HwSchMode: 1 = apagada, 2 = encendida.</summary>
    private static bool? Hags()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", false);
            var v = k?.GetValue("HwSchMode");
            if (v == null) return null;
            // Values other than 1 and 2 give null rather than a guess.
            return Convert.ToInt32(v, CultureInfo.InvariantCulture) switch { 1 => false, 2 => true, _ => null };
        }
        catch { return null; }
    }

    // ── RAM ───────────────────────────────────────────────────────────────────────────────

    /// <summary>Velocidad (WMI, el máximo de los módulos) + tipo de memoria SMBIOS.</summary>
    private static void ReadRamWmi(System.Collections.Generic.Dictionary<string, object?> ram)
    {
        uint maxConf = 0, maxSpeed = 0;
        int memType = 0;
        using (var s = new System.Management.ManagementObjectSearcher(
                   "SELECT Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
        {
            foreach (var o in s.Get().Cast<System.Management.ManagementObject>())
            {
                // Los DOS campos por SEPARADO: "Speed" es la velocidad nominal y
                // "ConfiguredClockSpeed" la que está corriendo.
                uint speed = ToUInt(o["Speed"]);
                uint conf = ToUInt(o["ConfiguredClockSpeed"]);
                maxConf = Math.Max(maxConf, conf);
                maxSpeed = Math.Max(maxSpeed, speed);
                // Only the first nonzero type is kept; later modules never override it, so mixed
                // kits report the first module's type.
                if (memType == 0) memType = (int)ToUInt(o["SMBIOSMemoryType"]);
            }
        }
        // Only SMBIOS types 24, 26, 34 and 35 map to a DDR generation; any other code leaves "ddr"
        // out instead of guessing.
        int ddr = memType switch { 24 => 3, 26 => 4, 34 or 35 => 5, _ => 0 };
        if (ddr > 0) ram["ddr"] = ddr;
        // The configured speed is preferred; the nominal speed is the fallback only when no module
        // reported a configured one.
        uint mt = maxConf > 0 ? maxConf : maxSpeed;
        if (mt > 0) ram["mt"] = mt;
        if (maxSpeed > 0) ram["jedec"] = maxSpeed;
        // XMP counts as on only when the running speed is more than 3% above the nominal speed, so
        // small reporting drift is not read as a profile. Example: nominal 4800 and running 6000
        // gives on, because 6000 > 4944; 4800 against 4800 gives off.
        if (maxSpeed > 0 && mt > 0) ram["xmp"] = mt > maxSpeed * 1.03 ? "on" : "off";
        // Nombre del perfil XMP / EXPO de los módulos; sin línea limpia → se omite.
        try   // el texto se RECORTA a 32 caracteres
        {
            // Profile lines are split on '·'; a line that only says the generic "XMP / EXPO" is
            // skipped so a real profile name is reported.
            string prof = RamIdentityReader.GetCachedOrWmi().Modules
                .SelectMany(m => (m?.Profiles ?? "")
                    .Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .FirstOrDefault(p => (p.Contains("XMP", StringComparison.OrdinalIgnoreCase) ||
                                      p.Contains("EXPO", StringComparison.OrdinalIgnoreCase)) &&
                                     !p.Contains("XMP / EXPO", StringComparison.OrdinalIgnoreCase)) ?? "";
            // The name is cut to its first 32 characters.
            if (prof.Length > 0) ram["prof"] = prof.Length > 32 ? prof[..32] : prof;
        }
        catch { }
    }

    /// <summary>Timings vivos del controlador de memoria (primarios, secundarios y terciarios).
    /// Solo se envían los que no son 0. Intel: command rate + gear.</summary>
    private static void ReadAmdTimings(System.Collections.Generic.Dictionary<string, object?> ram)
    {
        var reg = AmdUmcTimingsReader.TryRead();
        // CL = 0 is taken as no valid read, and nothing from this source is written.
        if (reg == null || reg.CL == 0) return;
        ram["ddr"] = reg.IsDdr5 ? 5 : 4;
        // A frequency below 800 is ignored and the WMI "mt" stays.
        if (reg.FrequencyMt >= 800) ram["mt"] = (int)Math.Round(reg.FrequencyMt);
        SetIfPositive(ram, "cl", reg.CL); SetIfPositive(ram, "rcd", reg.RCDRD); SetIfPositive(ram, "rcdwr", reg.RCDWR);
        SetIfPositive(ram, "rp", reg.RP); SetIfPositive(ram, "ras", reg.RAS); SetIfPositive(ram, "rc", reg.RC);
        SetIfPositive(ram, "rrds", reg.RRDS); SetIfPositive(ram, "rrdl", reg.RRDL); SetIfPositive(ram, "faw", reg.FAW);
        SetIfPositive(ram, "wtrs", reg.WTRS); SetIfPositive(ram, "wtrl", reg.WTRL); SetIfPositive(ram, "wr", reg.WR); SetIfPositive(ram, "cwl", reg.CWL);
        SetIfPositive(ram, "rtp", reg.RTP);
        SetIfPositive(ram, "rfc", reg.RFC); SetIfPositive(ram, "rfc2", reg.RFC2); SetIfPositive(ram, "rfcsb", reg.RFCsb); SetIfPositive(ram, "refi", reg.REFI);
        SetIfPositive(ram, "rdrdscl", reg.RDRDSCL); SetIfPositive(ram, "wrwrscl", reg.WRWRSCL); SetIfPositive(ram, "rdwr", reg.RDWR); SetIfPositive(ram, "wrrd", reg.WRRD);
        // Refresco: el modo va como texto.
        if (reg.RefreshMode.Length > 0) ram["refm"] = reg.RefreshMode;
        // On this source the command rate is Cmd2T + 1 and it returns early, so "gdm" and "pdm"
        // are only sent for the other source.
        if (reg.Source == "Intel") { ram["cr"] = reg.Cmd2T + 1; if (reg.Gear > 0) ram["gear"] = reg.Gear; return; }
        // Any nonzero Cmd2T counts as 2T.
        ram["cr"] = reg.Cmd2T == 0 ? 1 : 2;
        ram["gdm"] = reg.GDM;
        ram["pdm"] = reg.PDM;
    }

    /// <summary>Escribe el valor solo si se leyó (distinto de 0).</summary>
    private static void SetIfPositive(System.Collections.Generic.Dictionary<string, object?> ram, string key, uint v)
    {
        if (v > 0) ram[key] = v;
    }

    // ── Voltaje DRAM del PMIC (Vdd/Vddq/Vpp) ─────────────────────────────────────────────
    /// <summary>Voltajes del PMIC del primer módulo que lo tenga.</summary>
    private static void ReadPmic(System.Collections.Generic.Dictionary<string, object?> ram)
    {
        var pm = RamIdentityReader.GetCachedOrWmi().Modules.FirstOrDefault(m => m?.Pmic != null)?.Pmic;
        if (pm == null) return;
        ram["vdd"] = Math.Round(pm.Vdd, 3);
        ram["vddq"] = Math.Round(pm.Vddq, 3);
        ram["vpp"] = Math.Round(pm.Vpp, 3);
    }

    /// <summary>AMD PBO: los límites (PPT/TDC/EDC/PPT-fast/STAPM), los voltajes medidos (vcore/vsoc),
    /// el rango del Curve Optimizer en pasos, los relojes (fclk/uclk/mclk), el escalar y el límite de
    /// boost. SOLO LECTURA.</summary>
    private static void ReadAmdPbo(System.Collections.Generic.Dictionary<string, object?> pbo,
                                   System.Collections.Generic.Dictionary<string, object?> ram)
    {
        var snap = AmdSmuPowerReader.Snapshot;
        foreach (var lim in snap.Limits)
        {
            string key = lim.Label switch
            { "PPT" => "ppt", "TDC" => "tdc", "EDC" => "edc", "STAPM" => "stapm", "PPT-fast" => "pptfast", _ => "" };
            // Labels outside the five known ones, or text with no leading number, are dropped.
            if (key.Length > 0 && Number(lim.Text) is { } v) pbo[key] = v;
        }
        foreach (var rl in snap.Rails)
            if (Number(rl.Text) is { } v)
            {
                if (rl.Label == "VDDCR") pbo["vcore"] = v;
                else if (rl.Label == "VDDCR SoC") ram["vsoc"] = v;   // voltaje, va con su familia
            }
        var co = System.Linq.Enumerable.ToList(
            snap.Curve.Where(c => c.Steps.HasValue).Select(c => c.Steps!.Value));
        // Only the min, max and count of the Curve Optimizer steps are sent, not each core.
        if (co.Count > 0) { pbo["co_min"] = co.Min(); pbo["co_max"] = co.Max(); pbo["co_n"] = co.Count; }
        if (snap.FclkMhz is { } fc) ram["fclk"] = (int)Math.Round(fc);
        if (snap.UclkMhz is { } uc) ram["uclk"] = (int)Math.Round(uc);
        if (snap.MclkMhz is { } mc) ram["mclk"] = (int)Math.Round(mc);
        // The set SoC voltage is only a fallback when no measured SoC rail was read.
        if (!ram.ContainsKey("vsoc") && snap.VsocSetV is { } vs) ram["vsoc"] = Math.Round(vs, 3);
        // A scalar that is zero, negative, NaN or infinite is left out.
        if (snap.Scalar is { } sc && float.IsFinite(sc) && sc > 0f) pbo["scalar"] = Math.Round(sc, 1);
        // El LÍMITE del boost.
        if (snap.BoostMhz is { } bm) pbo["boost"] = bm;
    }

    /// <summary>LHM: voltaje DRAM, VSoC del procesador si aún falta y, en Intel, los timings de la
    /// memoria que no se hayan leído antes.</summary>
    private static void ReadLhm(
        System.Collections.Generic.Dictionary<string, object?> ram, bool intel)
    {
        // The collector is refreshed before reading so the snapshot holds current values.
        HardwareDataCollector.Instance.CollectNowForRead();
        var snap = HardwareDataCollector.Instance.GetHardwareSnapshot();
        var dv = DramVoltageResolver.TryPick(snap);
        if (dv.HasValue) ram["vdd"] = Math.Round((double)dv.Value, 3);
        HardwareSnapshot.Walk(snap, hw =>
        {
            foreach (var sn in hw.Sensors)
            {
                if (!sn.Value.HasValue) continue;
                string n = sn.Name ?? ""; float vv = sn.Value.Value;
                if (hw.Type == LibreHardwareMonitor.Hardware.HardwareType.Cpu &&
                    sn.SensorType == LibreHardwareMonitor.Hardware.SensorType.Voltage)
                {
                    // SoC voltages outside 0.4 to 2.2 V are treated as bad readings.
                    if (!ram.ContainsKey("vsoc") && n.Contains("SoC", StringComparison.OrdinalIgnoreCase) &&
                        vv > 0.4f && vv < 2.2f) ram["vsoc"] = Math.Round(vv, 3);
                }
                // Memory timings from LHM are only taken on Intel; values below 1 count as unread.
                if (!intel || hw.Type != LibreHardwareMonitor.Hardware.HardwareType.Memory ||
                    sn.SensorType != LibreHardwareMonitor.Hardware.SensorType.Timing || vv < 1f) continue;
                string? key = n.ToLowerInvariant() switch
                {
                    "tcl" => "cl",    "trcd" or "trcdrd" => "rcd", "trp" => "rp",
                    "tras" => "ras",  "trc" => "rc",     "trfc" => "rfc", "twr" => "wr",
                    "tfaw" => "faw",  "trefi" => "refi", _ => null,
                };
                // Existing keys are never overwritten, so timings read from the memory controller
                // win.
                if (key != null && !ram.ContainsKey(key)) ram[key] = (int)Math.Round((double)vv);
            }
        });
    }

    /// <summary>Parte numérica inicial de un texto de sensor ("1.184 V" → 1.184).</summary>
    private static double? Number(string? text)
    {
        // Only leading digits, '.' and '-' are kept, so "1.184 V" gives 1.184; text starting with
        // a letter gives an empty string and null.
        var numChars = (text ?? "").TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray();
        return double.TryParse(new string(numChars), NumberStyles.Float, CultureInfo.InvariantCulture,
            out double v) ? v : null;
    }

    /// <summary>UInt32 de una propiedad de WMI (llega como int/uint/short según el chipset).</summary>
    private static uint ToUInt(object? raw)
    {
        if (raw == null) return 0;
        // Values that do not fit or cannot convert become 0, which the callers treat as unread.
        try { return Convert.ToUInt32(raw, CultureInfo.InvariantCulture); } catch { return 0; }
    }
}
