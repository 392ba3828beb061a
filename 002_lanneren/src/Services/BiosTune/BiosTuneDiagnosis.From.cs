using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services.BiosTune;

internal sealed partial class BiosTuneDiagnosis
{
    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);
    private static string Inv(double v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the diagnosis from the BIOS guide's read (null = nothing read): which platform this is
    /// (AM5 + DDR5, AM4 + DDR4, Intel 12th-14th gen desktop, or a laptop, which is not guided), the
    /// tiles, the memory timings and clocks, the PBO limits, the user's declared values, the
    /// dashboard rows and the stage strip (with the platform's own step builder).
    /// </summary>
    public static BiosTuneDiagnosis From(BiosGuideReport? r)
    {
        r ??= new BiosGuideReport();
        string Cur(string id) => r.Rows.FirstOrDefault(x => x.Id == id && x.Status != BiosGuideStatus.Unread)?.Current ?? "";
        string cpu = Cur("cpu"), board = Cur("board"), bios = Cur("bios"), cpuMeta = "";
        int dot = cpu.IndexOf('·');
        if (dot > 0) { cpuMeta = cpu[(dot + 1)..].Trim(); cpu = cpu[..dot].Trim(); }
        AmdUmcTimings? umc = r.Umc;
        RamIdentityReport? ram = r.Ram;
        AmdPboSnapshot? pbo = r.Pbo;
        var declared = BiosTuneStore.LoadDeclared();
        bool desktop = BiosGuideWindowsReads.IsDesktopChassis();
        bool xmp = BiosTuneIntel.XmpOn(umc, ram);

        BiosTuneIntelInfo? intel = r.IsAmd ? null : BiosTuneIntel.Detect(board, umc, ram);
        bool ddr5 = umc?.IsDdr5 ?? ram?.Modules.Any(m => (m.Profiles ?? "").Contains("DDR5", StringComparison.OrdinalIgnoreCase)) ?? false;
        BiosTunePlatform platform = !desktop ? BiosTunePlatform.Laptop
            : intel != null ? BiosTunePlatform.Intel
            : ddr5 ? BiosTunePlatform.Am5Ddr5 : BiosTunePlatform.Am4Ddr4;
        bool supported = platform switch
        {
            BiosTunePlatform.Laptop => false,
            BiosTunePlatform.Intel => intel!.Guided,
            _ => r.IsAmd,
        };
        Ddr4Die? die = platform == BiosTunePlatform.Am4Ddr4 ? BiosTuneDdr4.Classify(ram) : intel?.Ddr4;

        var first = ram?.Modules.FirstOrDefault();
        int count = ram?.Modules.Count ?? 0;
        string ramText = first == null ? "" : (count > 1 ? count + " × " : "") + (first.ModuleMaker + " " + first.PartNumber).Trim();
        string ramMeta = first == null ? "" : string.Join(" · ", new[] { (first.DramMaker + " " + first.Die).Trim(), first.DensityText, first.Profiles }.Where(x => !string.IsNullOrWhiteSpace(x)));
        string clock = umc is { FrequencyMt: > 0 } ? Inv(umc.FrequencyMt) + " MT/s · CL" + umc.CL : "";
        string clockMeta = string.Join(" · ", new[]
        {
            pbo?.FclkMhz is float f ? "FCLK " + Inv(f) : "",
            pbo?.UclkMhz is float u ? "UCLK " + Inv(u) : "",
            umc != null ? (umc.Gear > 0 ? "Gear " + umc.Gear : "") : "",
        }.Where(x => x.Length > 0));

        float? Limit(string label) => pbo?.Limits.Where(s => string.Equals(s.Label, label, StringComparison.OrdinalIgnoreCase))
            .Select(s => float.TryParse(new string((s.Text ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (float?)null)
            .FirstOrDefault();
        var co = pbo?.Curve.Where(c => c.Steps.HasValue).Select(c => c.Steps!.Value).ToList() ?? new List<int>();

        var items = new List<BiosTuneItem>();
        if (platform == BiosTunePlatform.Intel && intel != null) BiosTuneIntel.AddItems(items, r, umc, declared, intel);
        else if (platform != BiosTunePlatform.Laptop)
        {
            items.Add(new BiosTuneItem
            {
                Title = T("bt_row_expo", "Profil EXPO / XMP"),
                Detail = umc == null ? T("bt_row_expo_unread", "Bez odczytu timingów nie rozpoznam, czy profil działa.")
                    : xmp ? T("bt_row_expo_on", "Profil producenta pamięci jest włączony.")
                    : T("bt_row_expo_jedec", "Pamięć pracuje na ustawieniach domyślnych (JEDEC). Włączenie profilu to pierwszy krok."),
                Value = clock, Source = BiosTuneSource.Read,
                Level = umc == null ? BiosTuneLevel.Unread : xmp ? BiosTuneLevel.Tuned : BiosTuneLevel.Check,
            });
            if (umc != null)
                items.Add(new BiosTuneItem
                {
                    Title = T("bt_row_gdm", "GDM i Command Rate"),
                    Detail = umc.GDM == 0 && umc.Cmd2T == 0 ? T("bt_row_gdm_off", "GDM wyłączony, 1T.") : T("bt_row_gdm_on", "GDM albo 2T włączone: do sprawdzenia w kroku 3."),
                    Value = "GDM " + umc.GDM + " · " + (umc.Cmd2T == 0 ? "1T" : "2T"), Source = BiosTuneSource.Read,
                    Level = umc.GDM == 0 && umc.Cmd2T == 0 ? BiosTuneLevel.Ok : BiosTuneLevel.Check,
                });
            if (die != null)
                items.Add(new BiosTuneItem
                {
                    Title = T("bt_am4_row_die", "Kość pamięci (die)"), Detail = BiosTuneDdr4.PathText(die.Path), Value = die.Name,
                    Source = die.Sure ? BiosTuneSource.SpdNoAi : BiosTuneSource.Guessed, Level = die.Sure ? BiosTuneLevel.Tuned : BiosTuneLevel.Ok,
                });
            items.Add(new BiosTuneItem
            {
                Title = "PBO", Value = Limit("PPT") is float ppt ? "PPT " + Inv(ppt) + " W" : "",
                Detail = co.Count > 0 ? "CO " + co.Min() + ".." + co.Max() : T("bt_row_pbo_unread", "Limitów PBO nie odczytałem."),
                Source = BiosTuneSource.Read, Level = pbo is { Limits.Length: > 0 } ? BiosTuneLevel.Ok : BiosTuneLevel.Unread,
            });
        }

        List<BiosTuneStep> steps = platform switch
        {
            BiosTunePlatform.Laptop => new List<BiosTuneStep>(),
            BiosTunePlatform.Intel => intel != null ? BiosTuneIntel.BuildSteps(umc, intel) : new List<BiosTuneStep>(),
            BiosTunePlatform.Am4Ddr4 => BiosTuneDdr4.BuildSteps(umc, xmp, pbo!, die!),
            _ => Am5Steps(umc, xmp, pbo),
        };

        var missing = new List<string>();
        if (umc == null) missing.Add(T("bt_miss_timings", "timingi (PawnIO)"));
        if (first == null) missing.Add(T("bt_miss_ram", "pamięć"));
        if (r.IsAmd && pbo is not { Limits.Length: > 0 }) missing.Add("PBO");

        return new BiosTuneDiagnosis
        {
            Platform = platform,
            PlatformText = platform switch
            {
                BiosTunePlatform.Am5Ddr5 => "AM5 + DDR5",
                BiosTunePlatform.Am4Ddr4 => "AM4 + DDR4",
                BiosTunePlatform.Intel => intel != null ? BiosTuneIntel.TextOf(intel) : "Intel",
                _ => T("bt_plat_laptop", "Laptop: BIOS-u laptopa nie prowadzimy."),
            },
            PlatformDetail = platform == BiosTunePlatform.Intel && intel != null ? BiosTuneIntel.DetailOf(intel, r.HasPawnIo) : "",
            Supported = supported,
            Cpu = cpu, CpuMeta = cpuMeta, Board = board, BoardMeta = bios, Vendor = VendorOf(board),
            Ram = ramText, RamMeta = ramMeta, RamSource = first == null ? BiosTuneSource.Assumed : ram!.SpdRead ? BiosTuneSource.Read : BiosTuneSource.Module,
            Clock = clock, ClockMeta = clockMeta, ExpoOn = xmp, HasPawnIo = r.HasPawnIo,
            X3d7000 = cpu.Contains("X3D", StringComparison.OrdinalIgnoreCase) && System.Text.RegularExpressions.Regex.IsMatch(cpu, @"\b7\d{3}X3D", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
            HasCurveOptimizer = r.IsAmd,
            Timings = umc, Fclk = pbo?.FclkMhz, Uclk = pbo?.UclkMhz, Mclk = pbo?.MclkMhz, Vsoc = pbo?.VsocSetV,
            Ppt = Limit("PPT"), Tdc = Limit("TDC"), Edc = Limit("EDC"), Scalar = pbo?.Scalar, BoostMhz = (int?)pbo?.BoostMhz,
            CoMin = co.Count > 0 ? co.Min() : null, CoMax = co.Count > 0 ? co.Max() : null,
            Intel = intel, Ddr4 = die, Declared = declared, Items = items, Steps = steps,
            Confidence = (umc != null ? 1 : 0) + (ram?.SpdRead == true ? 1 : 0) + (pbo is { Limits.Length: > 0 } ? 1 : 0),
            Missing = missing.ToArray(),
        };
    }

    /// <summary>BiosMenuMap's vendor key from the board maker.</summary>
    private static string VendorOf(string board)
    {
        string b = board.ToUpperInvariant();
        return b.Contains("ASUS") ? "ASUS" : b.Contains("MICRO-STAR") || b.Contains("MSI") ? "MSI"
            : b.Contains("GIGABYTE") ? "Gigabyte" : b.Contains("ASROCK") ? "ASRock" : "";
    }

    /// <summary>AM5 + DDR5 stage strip: the CPU base, EXPO, GDM/PDM, the timing stages, tREFI, validation, more CPU and FCLK.</summary>
    private static List<BiosTuneStep> Am5Steps(AmdUmcTimings? umc, bool xmp, AmdPboSnapshot? pbo)
    {
        var t = BiosTuneRuleData.Current.TestMin;
        BiosTuneStep Step(int n, int min, BiosTuneStepState st, string note) => new() { Number = n, Title = BiosTuneStage.Title(n), TestMinutes = min, State = st, Note = note };
        var cpu = CpuBaseStep(pbo!);
        bool gdmOff = umc is { GDM: 0, PDM: 0 };
        return new List<BiosTuneStep>
        {
            Step(cpu.Number, cpu.TestMinutes, cpu.State, cpu.Note),
            Step(BiosTuneStage.Expo, t.Expo, xmp ? BiosTuneStepState.Done : BiosTuneStepState.Todo, xmp ? T("bt_step_1_on", "włączone") : T("bt_step_1_off", "włącz profil")),
            Step(BiosTuneStage.Gdm, t.Gdm, gdmOff ? BiosTuneStepState.Verify : BiosTuneStepState.Todo, gdmOff ? T("bt_step_confirm", "do potwierdzenia testem") : "GDM / PDM off"),
            Step(BiosTuneStage.Rfc, t.Rfc, BiosTuneStepState.Todo, "tRFC"),
            Step(BiosTuneStage.Secondary, t.Secondary, BiosTuneStepState.Todo, "tRRD, tWTR, tFAW"),
            Step(BiosTuneStage.Primary, t.Primary, BiosTuneStepState.Todo, "tCL, tRCD, tRP"),
            Step(BiosTuneStage.Tertiary, t.Tertiary, BiosTuneStepState.Todo, "SCL, tRDWR, tWRRD"),
            Step(BiosTuneStage.Refi, t.Refi, BiosTuneStepState.Todo, umc != null ? "tREFI " + umc.REFI : "tREFI"),
            Step(BiosTuneStage.Validate, t.Validate, BiosTuneStepState.Todo, t.Validate + " min"),
            Step(BiosTuneStage.CpuMore, 30, BiosTuneStepState.Todo, T("bt_st_cpu_more_note", "CO po 5 kroków")),
            Step(BiosTuneStage.Fclk, t.Fclk, BiosTuneStepState.Todo, pbo?.FclkMhz is float f ? string.Format(CultureInfo.CurrentCulture, T("bt_st_fclk_note", "{0}, opcjonalnie"), Math.Round(f)) : T("bt_st_fclk_note_none", "opcjonalnie")),
        };
    }
}
