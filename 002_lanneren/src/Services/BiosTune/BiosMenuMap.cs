/*
 * Finds where a named memory or CPU tuning option sits in a motherboard's setup menus and returns
 * it as a BiosMenuSpot: a menu path, a field label, a surePath flag and a note text. Find first
 * asks BiosTuneRuleData.Current.FindMenu for an override and returns it as soon as one exists.
 * Otherwise it picks one built-in table in a fixed order. The Intel tables come first when intel
 * is set. Next, four CPU keys go to the shared Pbo table. Then come the AM4 tables when am4 is
 * set, and last the default AMD tables. Each table switches on a short lowercase key, and its
 * default arm builds a fallback spot, often labelled through Upper. Notes and some paths come
 * through T, which passes a text key and a Polish fallback text to LangExtension.Get.
 */
using lanneren.Core;

namespace lanneren.Services.BiosTune;

/// <summary>
/// Gdzie w BIOS-ie szukać opcji, osobno dla producenta i dla generacji CPU.
/// </summary>
internal static class BiosMenuMap
{
    /// <summary>
    /// Every note and every localised path in the class goes through this one-line wrapper. The
    /// first argument picks the text entry, and the second is the Polish text handed to
    /// LangExtension.Get as its fallback argument.
    /// </summary>
    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);
    /// <summary>Tabela zbiorcza. Zwraca miejsce w BIOS-ie i nazwę pola.</summary>
    public static BiosMenuSpot Find(string vendor, string board, string key,
                                     bool am4 = false, bool intel = false)
    {
        // The override lookup receives all five inputs unchanged and runs before any platform
        // check. A non-null result therefore replaces any built-in entry, even for a vendor string
        // that no table below recognises.
        var ov = Services.BiosTune.BiosTuneRuleData.Current.FindMenu(vendor, board, key, am4, intel);
        // The override's Note is looked up by the value FriendsApi.Lang() returns. When Note is
        // null or holds no entry for that value, the spot gets an empty string rather than null.
        if (ov != null) return new BiosMenuSpot(ov.Path, ov.Name, ov.Sure,
            ov.Note?.GetValueOrDefault(FriendsApi.Lang()) ?? "");

        // Intel is tested before am4, so a call with both flags set gets an Intel table. Vendor
        // strings are matched as exact, case-sensitive constants, so "Asus" or "asus" falls
        // through to GenericIntel.
        if (intel)
            return vendor switch
            {
                "ASUS" => AsusIntel(key),
                "MSI" => MsiIntel(key),
                "Gigabyte" => GigabyteIntel(key),
                "ASRock" => AsRockIntel(key),
                _ => GenericIntel(key),
            };
        // PBO și CO sunt identice la toate generațiile Ryzen, de la AM4 în sus pe AMD

        if (key is "pbo" or "co" or "scalar" or "boost") return Pbo(vendor, board, key);
        // The guarded arms come first and all share the same am4 condition. With am4 true, every
        // vendor resolves to an AM4 table, and an unknown one reaches GenericAm4 through the
        // guarded discard before the unguarded vendor arms. With am4 false, every guard fails and
        // matching continues to the default AMD tables.
        return vendor switch
        {
            "ASUS" when am4 => AsusAm4(board, key),
            "MSI" when am4 => MsiAm4(key),
            "Gigabyte" when am4 => GigabyteAm4(key),
            "ASRock" when am4 => AsRockAm4(key),
            _ when am4 => GenericAm4(key),

            "ASUS" => Asus(board, key),
            "MSI" => Msi(key),
            "Gigabyte" => Gigabyte(key),
            "ASRock" => AsRock(key),
            _ => Generic(key),
        };
    }

    // ── Intel (12. gen. i nowsze) ──────────────────────────────────────────

    private static BiosMenuSpot AsusIntel(string key) { var look = T("bt_menu_asus_intel", "Nazwa z BIOS-ów ASUS Z690/Z790/B760; najszybciej F9 i wpisz nazwę."); return key switch
    {
        "expo" => new("Ai Tweaker", "Ai Overclock Tuner", false, T("bt_menu_intel_xmp", "Wybierz XMP I (profil 1 z modułu).")),
        "gear" => new("Ai Tweaker", "Memory Controller : DRAM Frequency Ratio", false, T("bt_menu_asus_gear", "To jest Gear: 1:1 = Gear 1, 1:2 = Gear 2.")),
        "rrdl" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM RAS# to RAS# Delay L", false, T("bt_menu_intel_rrdl", "To jest tRRD_L.")),
        "rrds" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM RAS# to RAS# Delay S", false, T("bt_menu_intel_rrds", "To jest tRRD_S.")),
        "wtrl" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM WRITE to READ Delay L", false, T("bt_menu_intel_twtrl", "To jest tWTR_L.")),
        "wtrs" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM WRITE to READ Delay S", false, T("bt_menu_intel_twtrs", "To jest tWTR_S.")),
        "vddq" => new("Ai Tweaker", "DRAM VDDQ Voltage", surePath: true),
        "vdd2" => new("Ai Tweaker", "Memory Controller Voltage", surePath: true),
        "cmd2t" => new("Ai Tweaker › DRAM Timing Control › Primary Timings", "DRAM Command Rate", false, look),
        "trfc1" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM REF Cycle Time", false, T("bt_menu_intel_trfc", "To jest tRFC.")),
        "trefi" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM Refresh Interval", false, T("bt_menu_asus_refi", "To jest tREFI.")),
        "vdimm" => new("Ai Tweaker", "DRAM Voltage", false, look),
        "vccsa" => new("Ai Tweaker", "CPU System Agent Voltage", surePath: true),
        "vccio" => new("Ai Tweaker", "IVR Transmitter VDDQ Voltage", false, T("bt_menu_intel_io", "Na 12.-14. gen napięcie I/O kontrolera pamięci (dawne VCCIO) to IVR Transmitter VDDQ.")),
        "txvddq" => new("Ai Tweaker", "IVR Transmitter VDDQ Voltage", false, T("bt_menu_intel_io", "Na 12.-14. gen napięcie I/O kontrolera pamięci (dawne VCCIO) to IVR Transmitter VDDQ.")),
        "cl" => new("Ai Tweaker › DRAM Timing Control › Primary Timings", "DRAM CAS# Latency", false, look),
        "rp" => new("Ai Tweaker › DRAM Timing Control › Primary Timings", "DRAM RAS# PRE Time", false, T("bt_menu_asus_trp", "To jest tRP.")),
        "wr" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM WRITE Recovery Time", false, T("bt_menu_intel_twr", "To jest tWR.")),
        "rcd" => new("Ai Tweaker › DRAM Timing Control › Primary Timings", "DRAM RAS# to CAS# Delay", false, T("bt_menu_intel_trcd", "To jest tRCD.")),
        "ras" => new("Ai Tweaker › DRAM Timing Control › Primary Timings", "DRAM RAS# ACT Time", false, T("bt_menu_asus_tras", "To jest tRAS.")),
        "faw" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM FOUR ACT WIN Time", false, T("bt_menu_intel_tfaw", "To jest tFAW.")),
        "rtp" => new("Ai Tweaker › DRAM Timing Control › Secondary Timings", "DRAM READ to PRE Time", false, T("bt_menu_intel_trtp", "To jest tRTP.")),
        "vdd" => new("Ai Tweaker", "DRAM VDD Voltage", surePath: true),
        "memfreq" => new("Ai Tweaker", "DRAM Frequency", false, look),
        "bios" => new("Tool", "ASUS EZ Flash 3 Utility", false, T("bt_menu_bios_update", "Albo pobierz nowy BIOS ze strony producenta płyty.")),
        "intelprofile" => new("Ai Tweaker", "Intel Default Settings", false, T("bt_menu_asus_ids", "Na nowszych BIOS-ach przy pierwszym wejściu albo w Ai Tweaker › Performance Preferences.")),
        _ => new("Ai Tweaker › DRAM Timing Control", Upper(key), false, look),
    }; }

    /// <summary>
    /// The Intel MSI table names only a few fields outright. Any other key, including timings such
    /// as "cl" or "rrdl", lands in Advanced DRAM Configuration, labelled by Upper and carrying the
    /// search note. For example, "rrdl" gives path adc, name "tRRD_L" and surePath false.
    /// </summary>
    private static BiosMenuSpot MsiIntel(string key)
    {
        // One text is shared by the cmd2t and trfc1 arms and by the default arm. All three point
        // into the same submenu, where the guide gives no exact option names.
        var look = T("bt_menu_msi_adc4", "Przewodnik MSI nie wymienia pojedynczych opcji w Advanced DRAM Configuration; Ctrl+F i wpisz nazwę.");
        // This is the submenu prefix reused by the default arm and by the arms that have no exact
        // position.
        const string adc = "OC › Advanced DRAM Configuration";
        // vdimm and vdd resolve to the same "DRAM Voltage" field, and vccio and txvddq both
        // resolve to "CPU VDDQ Voltage". Callers using either key of a pair see identical output
        // apart from the note.
        return key switch
        {
            "expo" => new("OC", "Extreme Memory Profile (X.M.P.)", false, T("bt_menu_intel_xmp", "Wybierz XMP I (profil 1 z modułu).")),
            "gear" => new("OC", "CPU IMC : DRAM Clock", surePath: true, T("bt_menu_msi_gear", "To jest Gear (Gear1 / Gear2).")),
            "vdd2" => new("OC", "CPU VDD2 Voltage", surePath: true),
            "vddq" => new("OC", "DRAM VDDQ Voltage", surePath: true),
            "bios" => new("M-FLASH", "M-FLASH", false, T("bt_menu_bios_update", "Albo pobierz nowy BIOS ze strony producenta płyty.")),
            "cmd2t" => new(adc, "Command Rate", false, look),
            "trfc1" => new(adc, "tRFC", false, look),
            "vdimm" => new("OC", "DRAM Voltage", surePath: true),
            "vdd" => new("OC", "DRAM Voltage", surePath: true),
            "vccsa" => new("OC", "CPU SA Voltage", surePath: true),
            "vccio" => new("OC", "CPU VDDQ Voltage", surePath: true, T("bt_menu_intel_io", "Na 12.-14. gen napięcie I/O kontrolera pamięci (dawne VCCIO) to IVR Transmitter VDDQ.")),
            "memfreq" => new("OC", "DRAM Frequency", false, NoteCheck()),
            "txvddq" => new("OC", "CPU VDDQ Voltage", surePath: true, T("bt_menu_intel_io", "Na 12.-14. gen napięcie I/O kontrolera pamięci (dawne VCCIO) to IVR Transmitter VDDQ.")),
            "intelprofile" => new("OC", "CPU Lite Load / Intel Default Settings", false, T("bt_menu_msi_ids", "Na nowszych BIOS-ach MSI przy pierwszym wejściu pyta o profil; wybierz Intel Default Settings.")),
            _ => new(adc, Upper(key), false, look),
        };
    }

    /// <summary>
    /// In the Intel Gigabyte table, keys without an arm fall into Memory Subtimings with surePath
    /// false. The default arm special-cases "trfc1" to the label "tRFC" instead of Upper's "tRFC1",
    /// while "cl" still becomes "tCL" through Upper.
    /// </summary>
    private static BiosMenuSpot GigabyteIntel(string key)
    {
        // This note goes only on the default arm. The named arms here use either no note or
        // NoteCheck.
        var look = T("bt_menu_gb_sub", "Instrukcja Gigabyte nie wymienia pojedynczych timingów; jeśli nie ma tutaj, sprawdź drugą sekcję Memory Subtimings.");
        // This is the submenu path used by every key that has no explicit arm in the Intel
        // Gigabyte table.
        const string sub = "Tweaker › Advanced Memory Settings › Memory Subtimings";
        // vdd and vdimm share the "DRAM Voltage (VDD)" field, and vccio and txvddq share "VDDQ CPU
        // Voltage" with the same IO note.
        return key switch
        {
            "expo" => new("Tweaker", "Extreme Memory Profile (X.M.P.)", surePath: true),
            "gear" => new("Tweaker › Advanced Memory Settings", "Gear Mode", false, NoteCheck()),
            "bios" => new("Q-Flash", "Q-Flash", false, T("bt_menu_bios_update", "Albo pobierz nowy BIOS ze strony producenta płyty.")),
            "vdd" => new("Tweaker", "DRAM Voltage (VDD)", surePath: true),
            "vdimm" => new("Tweaker", "DRAM Voltage (VDD)", surePath: true),
            "vddq" => new("Tweaker", "DRAM VDDQ Voltage", surePath: true),
            "vdd2" => new("Tweaker", "VDD2 CPU Voltage", false, NoteCheck()),
            "vccio" => new("Tweaker", "VDDQ CPU Voltage", false, T("bt_menu_intel_io", "Na 12.-14. gen napięcie I/O kontrolera pamięci (dawne VCCIO) to IVR Transmitter VDDQ.")),
            "txvddq" => new("Tweaker", "VDDQ CPU Voltage", false, T("bt_menu_intel_io", "Na 12.-14. gen napięcie I/O kontrolera pamięci (dawne VCCIO) to IVR Transmitter VDDQ.")),
            "vccsa" => new("Tweaker", "VCC SA Voltage", false, NoteCheck()),
            "memfreq" => new("Tweaker", "System Memory Multiplier", surePath: true),
            "intelprofile" => new("Tweaker", "Intel Default Settings", false, T("bt_menu_gb_ids", "Na nowszych BIOS-ach Gigabyte to „Intel Default Settings” albo „Intel Baseline Profile” w Tweaker.")),
            _ => new(sub, key == "trfc1" ? "tRFC" : Upper(key), false, look),
        };
    }

    /// <summary>
    /// Every arm of the Intel ASRock table, the default included, passes false for surePath. Where
    /// no specific note is given, look carries the NoteCheck text.
    /// </summary>
    private static BiosMenuSpot AsRockIntel(string key)
    {
        // The generic to-check text is fetched once and reused by most arms and by the fallback.
        var look = NoteCheck();
        // Profile, gear, frequency and all unlisted timings are placed under this DRAM
        // Configuration path.
        const string dtc = "OC Tweaker › DRAM Configuration";
        // The voltage keys, including the ones ASRock labels misleadingly, are placed under this
        // path.
        const string vc = "OC Tweaker › Voltage Configuration";
        // vdimm and vdd give the same "DRAM VDD Voltage" field. vccio and txvddq both give
        // "VDD_IMC", and vdd2 gives "VDD_CPU", with notes explaining those labels.
        return key switch
        {
            "expo" => new(dtc, "Load XMP Setting", false, look),
            "gear" => new(dtc, "DRAM Gear Mode", false, look),
            "vddq" => new(vc, "DRAM VDDQ Voltage", false, T("bt_menu_asr_vdd", "Na DDR5 VDD i VDDQ zmieniaj razem (ASRock).")),
            "vdimm" => new(vc, "DRAM VDD Voltage", false, T("bt_menu_asr_vdd", "Na DDR5 VDD i VDDQ zmieniaj razem (ASRock).")),
            "vdd" => new(vc, "DRAM VDD Voltage", false, T("bt_menu_asr_vdd", "Na DDR5 VDD i VDDQ zmieniaj razem (ASRock).")),
            "vccsa" => new(vc, "CPU SA Voltage", false, look),
            "vccio" => new(vc, "VDD_IMC", false, T("bt_menu_asr_imc", "Podpis bywa mylący: na części płyt ASRock „VDD_IMC” to TX VDDQ (dawne VCCIO).")),
            "txvddq" => new(vc, "VDD_IMC", false, T("bt_menu_asr_imc", "Podpis bywa mylący: na części płyt ASRock „VDD_IMC” to TX VDDQ (dawne VCCIO).")),
            "vdd2" => new(vc, "VDD_CPU", false, T("bt_menu_asr_vdd2", "Podpis bywa mylący: na części płyt ASRock „VDD_CPU” to VDD2 (kontroler pamięci).")),
            "memfreq" => new(dtc, "DRAM Frequency", false, look),
            "intelprofile" => new("OC Tweaker", "Intel Default Settings", false, look),
            "bios" => new("Tool", "Instant Flash", false, T("bt_menu_bios_update", "Albo pobierz nowy BIOS ze strony producenta płyty.")),
            _ => new(dtc, key == "trfc1" ? "tRFC" : Upper(key), false, look),
        };
    }

    /// <summary>
    /// When the Intel vendor is unknown, only three keys get a named field. Everything else shares
    /// one localised memory-menu path, labelled by Upper except "trfc1", which becomes "tRFC".
    /// surePath is false on every arm.
    /// </summary>
    private static BiosMenuSpot GenericIntel(string key)
    {
        // Every arm of the unknown-vendor Intel table carries the same note.
        var look = T("bt_menu_generic_intel", "Nie znam układu menu tej płyty. Szukaj w menu podkręcania pamięci (Memory / DRAM); nazwy timingów są podobne u każdego producenta.");
        // The path for expo, gear and the fallback is itself translated, through the same
        // bt_rule_path_expo key used by the generic AMD tables.
        return key switch
        {
            "expo" => new(T("bt_rule_path_expo", "menu podkręcania pamięci"), "XMP", false, look),
            "gear" => new(T("bt_rule_path_expo", "menu podkręcania pamięci"), "Gear Mode", false, look),
            "intelprofile" => new("BIOS", "Intel Default Settings", false, look),
            _ => new(T("bt_rule_path_expo", "menu podkręcania pamięci"), key == "trfc1" ? "tRFC" : Upper(key), false, look),
        };
    }

    // ── AM4 (ASUS) ─────────────────────────────────────────────────────────

    /// <summary>
    /// ASUS AM4: Ai Tweaker › DRAM Timing Control; na Crosshair
    /// Extreme Tweaker › DRAM Timing Control.
    /// </summary>
    private static BiosMenuSpot AsusAm4(string board, string key)
    {
        // The board name is checked for the substring "CROSSHAIR" ignoring case, so any casing of
        // it in the board string counts. An empty board string never matches.
        bool ch = board.Contains("CROSSHAIR", StringComparison.OrdinalIgnoreCase);
        // Crosshair boards get a different top-level menu name. Every path below is built from it,
        // so one flag switches all of them.
        var tweaker = ch ? "Extreme Tweaker" : "Ai Tweaker";
        // This is the shared submenu prefix for the timing arms. It is built after the tweaker
        // choice so it follows the Crosshair switch.
        var seccall = tweaker + " › DRAM Timing Control";
        bool sure = !ch; // Crosshair VIII: ten sam fizyczny parametr inna ścieżka

        // Every named arm passes sure, so on a Crosshair board they all turn to false. The default
        // arm always passes false and uses the raw key as the label rather than Upper, so "vddq"
        // comes back as the label "vddq".
        return key switch
        {
            "expo" => new(tweaker, "Ai Overclock Tuner", sure, T("bt_menu_asus_docp", "Na AM4 profil XMP nazywa się DOCP (FAQ ASUS).")),
            "fclk" => new(tweaker, "FCLK Frequency", sure),
            "uclk" => new("Advanced › AMD CBS › NBIO Common Options", "UCLK DIV1 MODE", sure,
                T("bt_menu_asus_uclk4", "Opcja UCLK==MEMCLK. Na Auto przy FCLK = MCLK zwykle już jest 1:1.")),
            "gdm" => new(seccall, "Gear Down Mode", sure),
            "vsoc" => new(tweaker, "VDDCR SOC Voltage › VDDCR SOC Voltage Override", sure,
                T("bt_menu_asus_soc4", "Najpierw VDDCR SOC Voltage = Manual.")),
            "vddg" => new(tweaker, "VDDG CCD Voltage Control, VDDG IOD Voltage Control", sure),
            "vddp" => new(tweaker, "CLDO VDDP voltage", sure),
            "memfreq" => new(tweaker, "Memory Frequency", sure),
            "rrdl" => new(seccall, "TrrdL", sure),
            "rrds" => new(seccall, "TrrdS", sure),
            "wtrl" => new(seccall, "TwtrL", sure),
            "wtrs" => new(seccall, "TwtrS", sure),
            "rdwr" => new(seccall, "Trdwr", sure),
            "wrrd" => new(seccall, "Twrrd", sure),
            "rdrdscl" => new(seccall, "TrdrdScl", sure),
            "wrwrscl" => new(seccall, "TwrwrScl", sure),
            "rcd" => new(seccall, "Trcdrd", sure),
            "ras" => new(seccall, "DRAM RAS# ACT Time", sure, T("bt_menu_asus_tras", "To jest tRAS.")),
            "faw" => new(seccall, "Tfaw", sure),
            "rtp" => new(seccall, "Trtp", sure),
            "cmd2t" => new(seccall, "Cmd2T", sure),
            "trfc1" => new(seccall, "Trfc", sure),
            "cl" => new(seccall, "DRAM CAS# Latency", sure),
            "rp" => new(seccall, "DRAM RAS# PRE Time", sure, T("bt_menu_asus_trp", "To jest tRP.")),
            "rc" => new(seccall, "Trc", sure),
            "wr" => new(seccall, "Twr", sure),
            "vdimm" => new(tweaker, "DRAM Voltage", sure),
            "pdm" => new(seccall, "Power Down Enable", sure),
            _ => new(seccall, key, false, NoteCheck()),
        };
    }

    /// <summary>
    /// MSI AM4: „OC › Advanced DRAM Configuration”.
    /// </summary>
    private static BiosMenuSpot MsiAm4(string key)
    {
        // This is the same search note as in the Intel MSI table, reused for the AM4 arms inside
        // Advanced DRAM Configuration.
        var look = T("bt_menu_msi_adc4", "Przewodnik MSI nie wymienia pojedynczych opcji w Advanced DRAM Configuration; Ctrl+F i wpisz nazwę.");
        // The default arm and the gdm, pdm, cmd2t and trfc1 arms use this path, all with surePath
        // false.
        const string adc = "OC › Advanced DRAM Configuration";
        // Arms at OC level pass surePath true, and arms inside adc pass false with the search
        // note. An unlisted key such as "cl" gives adc with label "tCL".
        return key switch
        {
            "expo" => new("OC", "A-XMP", surePath: true),
            "fclk" => new("OC", "FCLK Frequency", surePath: true),
            "uclk" => new("OC", "UCLK DIV1 MODE", surePath: true),
            "gdm" => new(adc, "Gear Down Mode", false, look),
            "pdm" => new(adc, "Power Down Mode", false, look),
            "vsoc" => new("OC", "CPU NB/SoC Voltage › Override CPU NB/SoC Voltage", surePath: true,
                T("bt_menu_msi_soc4", "Najpierw CPU NB/SoC Voltage = Override Mode.")),
            "vddg" => new("OC", "VDDG CCD Voltage, VDDG IOD Voltage", surePath: true),
            "vddp" => new("OC", "VDDP Voltage", surePath: true),
            "memfreq" => new("OC", "DRAM Frequency", surePath: true),
            "cmd2t" => new(adc, "Command Rate", false, look),
            "trfc1" => new(adc, "tRFC", false, look),
            "vdimm" => new("OC", "DRAM Voltage", surePath: true),
            _ => new(adc, Upper(key), false, look),
        };
    }

    /// <summary>
    /// Gigabyte AM4: Tweaker › „Advanced Memory Settings” i podmenu
    /// „Memory Subtimings” z sekcjami „Standard Timing Control” i „Advanced Timing Control”.
    /// </summary>
    private static BiosMenuSpot GigabyteAm4(string key)
    {
        // This note is attached to the Standard Timing Control arms and to the default arm. gdm
        // and cmd2t use NoteCheck instead.
        var look = T("bt_menu_gb_sub", "Instrukcja Gigabyte nie wymienia pojedynczych timingów; jeśli nie ma tutaj, sprawdź drugą sekcję Memory Subtimings.");
        // Gear Down and Power Down sit at this level, one menu above the subtimings.
        const string adv = "Tweaker › Advanced Memory Settings";
        // This is the base path that the two timing sections below are built from.
        const string sub = "Tweaker › Advanced Memory Settings › Memory Subtimings";
        // Primary timings and trfc1 are listed explicitly in this section.
        const string std = sub + " › Standard Timing Control";
        // Any key without an arm lands in this section via Upper. For example, "faw" gives label
        // "tFAW" with surePath false.
        const string atc = sub + " › Advanced Timing Control";
        // trfc1 is listed explicitly in Standard Timing Control as "tRFC". It therefore never
        // reaches the default arm's Upper label "tRFC1".
        return key switch
        {
            "expo" => new("Tweaker", "Extreme Memory Profile (X.M.P.)", surePath: true),
            "gdm" => new(adv, "Gear Down Mode", false, NoteCheck()),
            "fclk" => new("Tweaker", "FCLK Frequency", surePath: true),
            "uclk" => new("Tweaker", "UCLK Mode", surePath: true),
            "vsoc" => new("Tweaker", "VCORE SOC", surePath: true),
            "vddg" => new("Tweaker", "VDDG Voltage Control", surePath: true),
            "vddp" => new("Tweaker", "VDDP Voltage Control", surePath: true),
            "pdm" => new(adv, "Power Down Enable", surePath: true),
            "rcd" => new(std, "tRCDRD", false, look),
            "ras" => new(std, "tRAS", false, look),
            "cl" => new(std, "CAS Latency", false, look),
            "rp" => new(std, "tRP", false, look),
            "rc" => new(std, "tRC", false, look),
            "trfc1" => new(std, "tRFC", false, look),
            "vdimm" => new("Tweaker", "DRAM Voltage (CH A/B)", surePath: true),
            "cmd2t" => new(sub, "Command Rate", false, NoteCheck()),
            "memfreq" => new("Tweaker", "System Memory Multiplier", surePath: true),
            _ => new(atc, Upper(key), false, look),
        };
    }

    /// <summary>
    /// The AM4 ASRock table gives surePath true only to the frequency and voltage entries at OC
    /// Tweaker level. Profile, uclk, trfc1 and every unlisted timing come back false.
    /// </summary>
    private static BiosMenuSpot AsRockAm4(string key)
    {
        // This note goes on expo, trfc1 and the fallback. The uclk arm uses NoteCheck instead.
        var look = T("bt_menu_asr_dtc4", "Instrukcja ASRock wymienia tylko podmenu DRAM Timing Configuration, bez listy opcji.");
        // The XMP entry and every timing without its own arm resolve to this path.
        const string dtc = "OC Tweaker › DRAM Timing Configuration";
        // Only vsoc uses this external-voltage path, and the other voltages sit directly under OC
        // Tweaker.
        const string ext = "OC Tweaker › External Voltage Settings and Load-line Calibration";
        // The default arm labels through Upper, so "cl" comes back as "tCL" under DRAM Timing
        // Configuration.
        return key switch
        {
            "expo" => new(dtc, "Load XMP Setting", false, look),
            "fclk" => new("OC Tweaker", "Infinity Fabric Frequency and Dividers", surePath: true),
            "uclk" => new("OC Tweaker", "UCLK DIV1 MODE", false, NoteCheck()),
            "vsoc" => new(ext, "CPU VDDCR_SOC Voltage", surePath: true),
            "vddg" => new("OC Tweaker", "CLD0 VDDG CCD Voltage Control, CLD0 VDDG IOD Voltage Control", surePath: true),
            "vddp" => new("OC Tweaker", "CLD0 VDDP Voltage Control", surePath: true),
            "trfc1" => new(dtc, "tRFC", false, look),
            "vdimm" => new("OC Tweaker", "DRAM Voltage", surePath: true),
            "memfreq" => new("OC Tweaker", "DRAM Frequency", surePath: true),
            _ => new(dtc, Upper(key), false, look),
        };
    }

    /// <summary>
    /// For AM4 boards of an unknown vendor, only expo gets its own arm. Every other key goes to one
    /// AMD Overclocking timings path, with "trfc1" labelled "tRFC" and the rest labelled through
    /// Upper.
    /// </summary>
    private static BiosMenuSpot GenericAm4(string key)
    {
        // The same note as the default AMD generic table, attached to both arms.
        var look = T("bt_menu_generic", "Nie znam układu menu tej płyty. Menu AMD Overclocking ma te same nazwy u każdego producenta.");
        // Every key other than expo, voltages and fabric clocks included, is reported under this
        // single timings path.
        const string timings = "Advanced › AMD Overclocking › DDR and Infinity Fabric Frequency/Timings";
        // The expo path is translated through T, while the timings path stays a fixed English
        // string.
        return key switch
        {
            "expo" => new(T("bt_rule_path_expo", "menu podkręcania pamięci"), "XMP / DOCP / A-XMP", false, look),
            _ => new(timings, key == "trfc1" ? "tRFC" : Upper(key), false, look),
        };
    }

    // ── Wyszukiwarka BIOS-u ────────────────────────────────────────────────

    public static string SearchHint(string vendor) => vendor switch
    {
        "ASUS" => T("bt_menu_search_asus", "Nie widzisz opcji? Wciśnij F9 (wyszukiwarka BIOS-u) i wpisz nazwę z tabeli. Szczegóły widać w trybie Advanced (F7)."),
        "MSI" => T("bt_menu_search_msi", "Nie widzisz opcji? Wciśnij Ctrl+F (wyszukiwarka BIOS-u) i wpisz nazwę z tabeli. Szczegóły widać w trybie Advanced (F7)."),
        "Gigabyte" => T("bt_menu_search_gb", "Nie widzisz opcji? BIOS Gigabyte nie ma wyszukiwarki: przejdź do trybu Advanced (F2) i sprawdź sąsiednie podmenu; nazwy zmieniają się między wersjami BIOS-u."),
        _ => T("bt_menu_search", "Nie widzisz opcji? Nazwy zmieniają się między wersjami BIOS-u. Sprawdź sąsiednie podmenu albo zapytaj AI, podając, co widzisz na ekranie."),
    };

    /// <summary>
    /// Several tables use this shared text as the note for entries whose position is not confirmed.
    /// It is also appended to the scalar note in Pbo.
    /// </summary>
    private static string NoteCheck() => T("bt_menu_check", "miejsce do sprawdzenia");

    // Precision Boost Overdrive i Curve Optimizer

    private static BiosMenuSpot Pbo(string vendor, string board, string key)
    {
        // The guarded Crosshair arm must stay above the plain "ASUS" arm. Swapped, every ASUS
        // board would match the plain arm first and get the Ai Tweaker path.
        var builder = vendor switch
        {
            "ASUS" when board.Contains("CROSSHAIR", StringComparison.OrdinalIgnoreCase) => "Extreme Tweaker › Precision Boost Overdrive",
            "ASUS" => "Ai Tweaker › Precision Boost Overdrive",
            "MSI" => "OC › Advanced CPU Configuration › AMD Overclocking › Precision Boost Overdrive",
            "Gigabyte" => "Tweaker › Advanced CPU Settings › Precision Boost Overdrive",
            _ => "Advanced › AMD Overclocking › Precision Boost Overdrive",
        };
        // Only these three vendors mark the PBO entries they resolve as sure. ASRock and unknown
        // vendors get the generic AMD Overclocking path with surePath false.
        var sure = vendor is "ASUS" or "MSI" or "Gigabyte";
        // This alternate-location text is appended after a single space to the notes of pbo,
        // scalar and boost, but not co.
        var ali = T("bt_menu_pbo_amd", "To samo jest też w Advanced › AMD Overclocking › Precision Boost Overdrive (tam limity są w mW i mA).");
        // co alone extends the builder path with a Curve Optimizer level. scalar and boost always
        // pass false, whatever surePath the vendor would get. For example, vendor "MSI" with "pbo"
        // gives the OC … Precision Boost Overdrive path, surePath true, and the units note
        // followed by ali.
        return key switch
        {
            "pbo" => new(builder, "Precision Boost Overdrive", sure,
                T("bt_menu_pbo_units", "Sprawdź jednostkę przy polu: W i A albo mW i mA (162 W = 162000 mW, 120 A = 120000 mA). Nie wybieraj limitów „Motherboard”: płyty dają tam często 1000 / 1000 / 1000.") + " " + ali),
            "co" => new(builder + " › Curve Optimizer", "Curve Optimizer › All Cores", sure,
                T("bt_menu_co", "Ustaw All Cores, znak Negative i wartość (magnitude). Per Core tylko wtedy, gdy przewodnik o to prosi.")),
            "scalar" => new(builder, "Precision Boost Overdrive Scalar", false,
                NoteCheck() + " " + ali),
            "boost" => new(builder, "Max CPU Boost Clock Override", false,
                T("bt_menu_boost", "Na Ryzen 7000X3D tej opcji zwykle nie ma albo nic nie zmienia; wtedy zostaw.") + " " + ali),
            _ => new(builder, key, false, NoteCheck()),
        };
    }

    /// <summary>
    /// This is the ASUS table used when am4 is false. It splits DRAM Timing Control into Primary
    /// and Secondary submenus and adds DDR5 voltages and refresh mode. The board check mirrors
    /// AsusAm4, so Crosshair boards change both the menu name and surePath.
    /// </summary>
    private static BiosMenuSpot Asus(string board, string key)
    {
        // This check is case-insensitive and matches the one in AsusAm4 and Pbo, so the three stay
        // consistent for the same board string.
        bool ch = board.Contains("CROSSHAIR", StringComparison.OrdinalIgnoreCase);
        // The top-level menu name feeds every path below, including the Advanced Memory Voltages
        // path used for vpp.
        var tweaker = ch ? "Extreme Tweaker" : "Ai Tweaker";
        // gdm, pdm, mcr, cmd2t and the fallback sit at this level rather than in Primary or
        // Secondary Timings.
        var dram = tweaker + " › DRAM Timing Control";
        // Only rcd, ras, rp and cl use this primary submenu.
        var primary = dram + " › Primary Timings";
        // The remaining named timings, including the trfc and refresh-interval entries, use this
        // secondary submenu.
        var secondary = dram + " › Secondary Timings";
        bool sure = !ch; // Crosshair VIII: ten sam fizyczny parametr inna ścieżka, zostaw na sprawdzenie
        // gdm, cmd2t and refresh always pass false regardless of the board. The default arm keeps
        // the raw key as its label, so "memfreq" comes back as "memfreq" under DRAM Timing
        // Control.
        return key switch
        {
            "expo" => new(tweaker, "Ai Overclock Tuner", sure),
            "fclk" => new(tweaker, "FCLK Frequency", sure),
            "uclk" => new(tweaker, "UCLK DIV1 MODE", sure),
            "gdm" => new(dram, "Gear Down Mode", false,
                T("bt_menu_asus_gdm", "Instrukcja ASUS tej opcji nie opisuje; najszybciej F9 i wpisz „Gear Down”.")),
            "vsoc" => new(tweaker, "CPU SOC Voltage › VDDSOC Voltage Override", sure),
            "vddq" => new(tweaker, "DRAM VDDQ Voltage", sure),
            "rrdl" => new(secondary, "TrrdL", sure),
            "rrds" => new(secondary, "TrrdS", sure),
            "wtrl" => new(secondary, "TwtrL", sure),
            "wtrs" => new(secondary, "TwtrS", sure),
            "rdwr" => new(secondary, "Trdwr", sure),
            "wrrd" => new(secondary, "Twrrd", sure),
            "pdm" => new(dram, "Power Down Enable", sure,
                T("bt_menu_asus_pdm", "Na dole listy, pod DRAM Signal Control. To samo jest też w Advanced › AMD Overclocking › DDR Options › DDR Controller Configuration › DDR Power Options.")),
            "mcr" => new(dram, "Memory Context Restore", sure),
            "rcd" => new(primary, "Trcd", sure),
            "ras" => new(primary, "Tras", sure),
            "rp" => new(primary, "Trp", sure),
            "cl" => new(primary, "Tcl", sure),
            "rc" => new(secondary, "Trc", sure),
            "cmd2t" => new(dram, "Cmd2T", false,
                T("bt_menu_asus_cmd", "Instrukcja ASUS tej opcji nie opisuje; najszybciej F9 i wpisz „Cmd2T”.")),
            "trfc1" => new(secondary, "Trfc1", sure),
            "trfc2" => new(secondary, "Trfc2", sure),
            "trefi" => new(secondary, "Refresh Interval", sure,
                T("bt_menu_asus_refi", "To jest tREFI.")),
            "trfcsb" => new(secondary, "Trfcsb", sure),
            "rdrdscl" => new(secondary, "TrdrdScl", sure),
            "wrwrscl" => new(secondary, "TwrwrScl", sure),
            "faw" => new(secondary, "Tfaw", sure),
            "rtp" => new(secondary, "Trtp", sure),
            "wr" => new(secondary, "Twr", sure),
            "vdd" => new(tweaker, "DRAM VDD Voltage", sure),
            "vpp" => new(tweaker + " › Advanced Memory Voltages", "Memory VPP Voltage", sure),
            "vddio" => new(tweaker, "CPU VDDIO / MC Voltage", sure),
            "refresh" => new(dram + " › Additional Timings", "Bank Refresh Mode", false,
                T("bt_menu_asus_refresh", "Starsze BIOS-y: M_ORDERING (NORM = Normal, RELAXED = Mixed, STRICT = FGR). Nowsze: Bank Refresh Mode. Brak opcji: zostaw Auto, tRFC1 = tRFC2 działa w obu trybach.")),
            _ => new(dram, key, false, NoteCheck()),
        };
    }

    /// <summary>
    /// This is the MSI table used when am4 is false. Every named arm passes true except cmd2t,
    /// trefi and refresh. The default arm passes false with the raw key as its label, for example
    /// "rrdl"… is named, but "vpp2" would come back as "vpp2" under adc.
    /// </summary>
    private static BiosMenuSpot Msi(string key)
    {
        // Each timing arm appends its own subsection, such as Main, Sub or Turn Around Timing
        // Configuration, to this prefix.
        const string adc = "OC / Overclocking › Advanced DRAM Configuration";
        // These arms use the positional true form rather than the named surePath argument. The
        // note is omitted on the sure arms and supplied only on the three unsure ones and the
        // fallback.
        return key switch
        {
            "expo" => new("OC / Overclocking", "EXPO", true),
            "fclk" => new("OC / Overclocking", "FCLK Frequency", true),
            "uclk" => new("OC / Overclocking", "UCLK DIV1 MODE", true),
            "vsoc" => new("OC / Overclocking", "CPU NB/SoC Voltage", true),
            "vddq" => new("OC / Overclocking", "DRAM VDDQ Voltage", true),
            "rrdl" => new(adc + " › Sub Timing Configuration", "tRRDL", true),
            "rrds" => new(adc + " › Sub Timing Configuration", "tRRDS", true),
            "wtrl" => new(adc + " › Sub Timing Configuration", "tWTRL", true),
            "wtrs" => new(adc + " › Sub Timing Configuration", "tWTRS", true),
            "rdwr" => new(adc + " › Turn Around Timing Configuration", "tRDWR", true),
            "wrrd" => new(adc + " › Turn Around Timing Configuration", "tWRRD", true),
            "gdm" => new(adc + " › Misc item", "Gear Down Enable", true),
            "pdm" => new(adc + " › Misc item", "Power Down Enable", true),
            "mcr" => new("OC / Overclocking", "Memory Context Restore", true),
            "rcd" => new(adc + " › Main Timing Configuration", "tRCD", true),
            "ras" => new(adc + " › Main Timing Configuration", "tRAS", true),
            "rp" => new(adc + " › Main Timing Configuration", "tRP", true),
            "cl" => new(adc + " › Main Timing Configuration", "tCL", true),
            "rc" => new(adc + " › Main Timing Configuration", "tRC", true),
            "cmd2t" => new(adc, "Command Rate", false, NoteCheck()),
            "trfc1" => new(adc + " › Main Timing Configuration", "tRFC1", true),
            "trfc2" => new(adc + " › Main Timing Configuration", "tRFC2", true),
            "trefi" => new(adc, "tREFI", false,
                T("bt_menu_msi_refi", "Instrukcja MSI tej opcji nie opisuje; Ctrl+F i wpisz „tREFI”.")),
            "trfcsb" => new(adc + " › Main Timing Configuration", "tRFCSB", true),
            "rdrdscl" => new(adc + " › Turn Around Timing Configuration", "tRDRDSCL", true),
            "wrwrscl" => new(adc + " › Turn Around Timing Configuration", "tWRWRSCL", true),
            "refresh" => new(adc, "Refresh Mode", false,
                T("bt_menu_refresh_none", "Instrukcja tej opcji nie opisuje; Ctrl+F i wpisz „Refresh”. Brak opcji: zostaw Auto, tRFC1 = tRFC2 działa w obu trybach.")),
            "faw" => new(adc + " › Sub Timing Configuration", "tFAW", true),
            "rtp" => new(adc + " › Sub Timing Configuration", "tRTP", true),
            "wr" => new(adc + " › Main Timing Configuration", "tWR", true),
            "vdd" => new("OC / Overclocking", "DRAM Voltage", true),
            "vpp" => new("OC / Overclocking", "DRAM VPP Voltage", true),
            "vddio" => new("OC / Overclocking", "CPU VDDIO Voltage", true),
            _ => new(adc, key, false, NoteCheck()),
        };
    }

    /// <summary>
    /// This is the Gigabyte table used when am4 is false. Keys without an arm, such as "trfc1" or
    /// "faw", drop into Advanced Timing Control labelled by Upper. Here "trfc1" comes out as
    /// "tRFC1", unlike the "tRFC" used in GigabyteAm4.
    /// </summary>
    private static BiosMenuSpot Gigabyte(string key)
    {
        // This note is attached only to the Standard Timing Control arms and the fallback.
        var look = T("bt_menu_gb_sub", "Instrukcja Gigabyte nie wymienia pojedynczych timingów; jeśli nie ma tutaj, sprawdź drugą sekcję Memory Subtimings.");
        // Gear Down, Power Down and Memory Context Restore are placed at this level with surePath
        // true.
        const string adv = "Tweaker › Advanced Memory Settings";
        // cmd2t and refresh point at the subtimings menu itself rather than one of its sections.
        const string sub = "Tweaker › Advanced Memory Settings › Memory Subtimings";
        // Only rcd, ras, cl and rp are placed in the standard section.
        const string std = sub + " › Standard Timing Control";
        // Every unlisted key resolves to this section, so adding an arm is the only way to move a
        // key out of it.
        const string atc = sub + " › Advanced Timing Control";
        // The voltage and fabric entries at Tweaker level all pass surePath true, and every timing
        // entry passes false.
        return key switch
        {
            "expo" => new("Tweaker", "XMP/EXPO Profile", surePath: true),
            "fclk" => new("Tweaker", "Infinity Fabric Frequency and Dividers", surePath: true),
            "uclk" => new("Tweaker", "UCLK DIV1 MODE", surePath: true),
            "vsoc" => new("Tweaker", "VCORE SOC", surePath: true),
            "vddq" => new("Tweaker", "DDR_VDDQ Voltage", surePath: true),
            "gdm" => new(adv, "Gear Down Mode", surePath: true),
            "pdm" => new(adv, "Power Down Enable", surePath: true),
            "mcr" => new(adv, "Memory Context Restore", surePath: true),
            "rcd" => new(std, "tRCD", false, look),
            "ras" => new(std, "tRAS", false, look),
            "cl" => new(std, "CAS Latency", false, look),
            "rp" => new(std, "tRP", false, look),
            "cmd2t" => new(sub, "Command Rate", false, NoteCheck()),
            "vdd" => new("Tweaker", "DDR_VDD Voltage", surePath: true),
            "vpp" => new("Tweaker", "DDR_VPP Voltage", surePath: true),
            "vddio" => new("Tweaker", "CPU_VDDIO_MEM", surePath: true),
            "refresh" => new(sub, "Bank Refresh Mode", false,
                T("bt_menu_refresh_gb", "Instrukcja tej opcji nie opisuje. Brak opcji: zostaw Auto, tRFC1 = tRFC2 działa w obu trybach.")),
            _ => new(atc, Upper(key), false, look),
        };
    }

    /// <summary>
    /// Every arm of this ASRock table passes false for surePath. All but refresh carry the
    /// NoteCheck text.
    /// </summary>
    private static BiosMenuSpot AsRock(string key)
    {
        // The shared to-check note is used by every arm except refresh.
        var look = NoteCheck();
        // Timing keys without an arm, and the DRAM mode switches, resolve under this path labelled
        // by Upper.
        const string dtc = "OC Tweaker › DRAM Timing Configuration";
        // Only refresh gets its own explanatory note. It also says that tRFC1 equal to tRFC2 works
        // in either mode when the option is absent.
        return key switch
        {
            "expo" => new("OC Tweaker › DRAM Profile Configuration", "DRAM Profile Setting", false, look),
            "fclk" => new("OC Tweaker", "FCLK Frequency", false, look),
            "uclk" => new("OC Tweaker", "UCLK DIV1 MODE", false, look),
            "vsoc" => new("OC Tweaker", "VDDCR_SOC Voltage", false, look),
            "vddq" => new("OC Tweaker", "DRAM VDDQ Voltage", false, look),
            "gdm" => new(dtc, "Gear Down Mode", false, look),
            "pdm" => new(dtc, "Power Down Mode", false, look),
            "mcr" => new(dtc, "Memory Context Restore", false, look),
            "cmd2t" => new(dtc, "Command Rate", false, look),
            "vddio" => new("OC Tweaker", "VDDIO_MEM", false, look),
            "vdd" => new("OC Tweaker", "DRAM VDD Voltage", false, look),
            "vpp" => new("OC Tweaker", "DRAM VPP Voltage", false, look),
            "refresh" => new("OC Tweaker", "Change Refresh Mode", false, // 1.3.0.0a i nowsze
                T("bt_menu_refresh_asr", "Od AGESA 1.3.0.0a, nie na każdej płycie. Brak opcji: zostaw Auto, tRFC1 = tRFC2 działa w obu trybach.")),
            _ => new(dtc, Upper(key), false, look),
        };
    }

    /// <summary>
    /// This is the fallback AMD table for unknown vendors when am4 is false. Four keys get specific
    /// AMD Overclocking paths. Every other key, voltages included, goes to DDR Timing Configuration
    /// labelled by Upper, so "trfc1" becomes "tRFC1".
    /// </summary>
    private static BiosMenuSpot Generic(string key)
    {
        // The shared unknown-vendor note goes on every arm except refresh.
        var look = T("bt_menu_generic", "Nie znam układu menu tej płyty. Menu AMD Overclocking ma te same nazwy u każdego producenta.");
        // Only expo uses a translated path, and every other path is a fixed English menu string.
        return key switch
        {
            "expo" => new(T("bt_rule_path_expo", "menu podkręcania pamięci"), "EXPO / XMP", false, look),
            "fclk" => new("Advanced › AMD Overclocking › Infinity Fabric Frequency and Dividers", "FCLK", false, look),
            "pdm" => new("Advanced › AMD Overclocking › DDR Options › DDR Controller Configuration › DDR Power Options", "Power Down Enable", false, look),
            "refresh" => new("Advanced › AMD Overclocking › DDR Options", "Refresh Mode", false, T("bt_menu_refresh_none_generic", "Brak opcji: zostaw Auto, tRFC1 = tRFC2 działa w obu trybach.")),
            _ => new("Advanced › AMD Overclocking › DDR Options › DDR Timing Configuration", Upper(key), false, look),
        };
    }

    /// <summary>
    /// Turns a short key into the label most tables use when they have no vendor-specific name.
    /// Unknown keys come back unchanged, so "rrdl" becomes "tRRD_L" while "xyz" stays "xyz". vccio
    /// and txvddq share one label, and "rcd" maps to the read-side "tRCDRD".
    /// </summary>
    private static string Upper(string key) => key switch
    {
        "rcd" => "tRCDRD", "ras" => "tRAS", "cl" => "tCL", "rp" => "tRP", "rc" => "tRC",
        "rrds" => "tRRD_S", "rrdl" => "tRRD_L", "wtrs" => "tWTR_S", "wtrl" => "tWTR_L",
        "faw" => "tFAW", "rtp" => "tRTP", "wr" => "tWR",
        "gdm" => "Gear Down Mode", "pdm" => "Power Down Enable", "mcr" => "Memory Context Restore",
        "cmd2t" => "Command Rate", "vdd" => "DRAM VDD Voltage",
        "vdd2" => "VDD2 Voltage", "vddq" => "DRAM VDDQ Voltage",
        "vdimm" => "DRAM Voltage", "vccsa" => "CPU SA Voltage", "vccio" => "TX VDDQ / VCCIO Voltage",
        "fclk" => "FCLK Frequency", "uclk" => "UCLK DIV1 MODE", "vsoc" => "SOC Voltage",
        "rdrdscl" => "tRDRDSCL", "wrwrscl" => "tWRWRSCL", "rdwr" => "tRDWR", "wrrd" => "tWRRD",
        "gear" => "Gear Mode", "trfcsb" => "tRFCsb",
        "trefi" => "tREFI", "trfc1" => "tRFC1", "trfc2" => "tRFC2", "txvddq" => "TX VDDQ / VCCIO Voltage",
        "vddp" => "VDDP Voltage", "vddg" => "VDDG Voltage",
        "memfreq" => "DRAM Frequency",
        _ => key,
    };
}
