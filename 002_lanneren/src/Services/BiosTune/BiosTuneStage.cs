/*
 * Maps numbered BIOS tuning steps to titles, stress-test modes and tREFI choices. Titles vary by
 * platform. tREFI is picked from the highest DIMM temperature found in the session log, using
 * thresholds from the current rule data.
 */
using System.Linq;
using lanneren.Core;
namespace lanneren.Services.BiosTune;
internal static class BiosTuneStage
{
    /// <summary>
    /// Steps run 1 to 11, so Count equals the highest step, Fclk.
    /// </summary>
    public const int CpuBase = 1, Expo = 2, Gdm = 3, Rfc = 4, Secondary = 5, Primary = 6, Tertiary = 7, Refi = 8, Validate = 9, CpuMore = 10, Fclk = 11, Count = 11, PlanVersion = 2;
    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);
    public static bool IsCpu(int step) => step == CpuBase || step == CpuMore;
    public static string TestMode(int step) => IsCpu(step) ? "stress-cpu" : "stress-ram";
    public static string TitleFor(int step, BiosTuneDiagnosis d) => Title(step, d?.Platform == BiosTunePlatform.Am4Ddr4, d?.Platform == BiosTunePlatform.Intel);
    /// <summary>
    /// Intel takes the non-AM4 text for steps without its own branch, and any unknown step gets the
    /// FCLK title.
    /// </summary>
    public static string Title(int step, bool am4 = false, bool intel = false) => step switch
    {
        CpuBase => T("bt_st_cpu", "Baza CPU"),
        Expo => intel ? T("bt_intel_step_2", "Baza XMP i Gear") : am4 ? T("bt_am4_step_1", "Baza XMP") : T("bt_step_1", "Baza EXPO"),
        Gdm => intel ? T("bt_intel_step_3", "Command Rate") : am4 ? T("bt_am4_step_2", "GDM i Command Rate") : T("bt_step_2", "GDM i PDM off"),
        Rfc => am4 ? T("bt_am4_step_4", "tRFC") : T("bt_st_rfc", "tRFC"),
        Secondary => T("bt_step_5", "Drugorzędne"),
        Primary => T("bt_step_3", "Główne timingi"),
        Tertiary => T("bt_step_6", "Trzeciorzędne"),
        Refi => T("bt_st_refi", "tREFI"),
        Validate => T("bt_step_8", "Walidacja"),
        CpuMore => T("bt_st_cpu_more", "CPU mocniej"),
        Fclk => intel ? T("bt_intel_step_11", "FCLK (nie dotyczy)") : am4 ? T("bt_am4_step_7", "FCLK i SOC") : T("bt_st_fclk_opt", "FCLK (opcja)"),
        _ => am4 ? T("bt_am4_step_7", "FCLK i SOC") : T("bt_st_fclk_opt", "FCLK (opcja)"),
    };
    /// <summary>
    /// DefaultIfEmpty gives 0 when no log entry has a positive reading, so the result becomes null;
    /// a null session also gives null.
    /// </summary>
    public static double? DimmMax(BiosTuneSessionData s) => s?.Log.Where(l => l.Measure?.DimmMax > 0).Select(l => l.Measure!.DimmMax!.Value).DefaultIfEmpty().Max() is double m && m > 0 ? m : null;
    /// <summary>
    /// Below CoolBelow gives Cool, up to WarmUpTo gives Warm, and higher or missing readings give
    /// Hot.
    /// </summary>
    public static uint RefiFor(double? dimmMax) { var rules = BiosTuneRuleData.Current.Refi; return dimmMax is double m && m < rules.CoolBelow ? rules.Cool : dimmMax is double w && w <= rules.WarmUpTo ? rules.Warm : rules.Hot; }
    /// <summary>
    /// Maps a tREFI back to a temperature limit: above Warm gives CoolBelow, above Hot gives
    /// WarmUpTo, otherwise 999.
    /// </summary>
    public static double RefiLimit(uint refi) { var rules = BiosTuneRuleData.Current.Refi; return refi <= rules.Warm ? (refi > rules.Hot ? rules.WarmUpTo : 999) : rules.CoolBelow; }
}
