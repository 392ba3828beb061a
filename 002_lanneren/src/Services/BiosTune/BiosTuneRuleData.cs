/*
 * Holds the BiosTune thresholds, with compiled defaults in every property initializer, plus the
 * records that describe planned changes. Current is built lazily on first read: the copy from
 * BiosTuneStore.LoadRules is used if it passes Sane(), else a fresh default instance. RefreshAsync
 * runs at most once per process. It builds a candidate from the server's "ddr5am5" section,
 * overlays the optional "ddr4am4", "intel", "micro" and "menus" sections, and checks it with
 * Sane(), which also calls Ddr4.Sane() and Intel.Sane(). Only a passing candidate is saved and
 * replaces Current. BiosTuneChange and BiosTuneStepPlan carry one change and one attempt's change
 * list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanneren.Services.BiosTune;

/// <summary>
/// The thresholds BiosTune acts on. The defaults are compiled into the app.
/// The server can ship a newer copy, but only best-effort, every range is
/// checked by Sane(), and when it is off or unreachable the stored copy or
/// the compiled defaults run.
/// </summary>
internal sealed class BiosTuneRuleData
{
    /// <summary>
    /// Case-insensitive binding lets server keys such as "testMin" fill TestMin. Properties absent
    /// from the JSON keep their initializer defaults, so a partial section still yields a complete
    /// object.
    /// </summary>
    static readonly JsonSerializerOptions ServerJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// "app" marks the compiled defaults. A server copy gets the root "version" string instead, or
    /// "?" when it is missing or null.
    /// </summary>
    public string Version { get; set; } = "app";
    public TestMinData TestMin { get; set; } = new();
    public ExpoData Expo { get; set; } = new();
    public RfcData Rfc { get; set; } = new();
    public SecondaryData Secondary { get; set; } = new();
    public PrimaryData Primary { get; set; } = new();
    public TertiaryData Tertiary { get; set; } = new();
    public RefiData Refi { get; set; } = new();
    /// <summary>
    /// Sane() requires at least one entry, each from 1800 to 2400 and strictly increasing. The
    /// default 2033, 2067, 2100 passes, while 2100, 2067 would fail.
    /// </summary>
    public int[] Fclk { get; set; } = [2033, 2067, 2100];
    public Ddr4Data Ddr4 { get; set; } = new();
    public IntelData Intel { get; set; } = new();
    public MicroData Micro { get; set; } = new();
    /// <summary>
    /// Sane() rejects more than 200 rows or any row that fails MenuFix.Valid().
    /// </summary>
    public List<MenuFix> Menus { get; set; } = [];

    internal sealed class Ddr4Data
    {
        public Ddr4TestMin TestMin { get; set; } = new();
        public VoltData Volt { get; set; } = new();
        public FclkData Fclk { get; set; } = new();
        public int MinMt { get; set; } = 3000;
        public double[] RfcNs { get; set; } = [160, 140];
        public Ddr4Primary Primary { get; set; } = new();
        public Ddr4Secondary Secondary { get; set; } = new();
        public Ddr4Tertiary Tertiary { get; set; } = new();

        /// <summary>
        /// Sane() returns false at the first group that fails, so a bad server section rejects the
        /// whole candidate in RefreshAsync. Each test minimum must lie from 5 to 180.
        /// </summary>
        internal bool Sane()
        {
            var t = TestMin;
            var v = Volt;
            if (!new[] { t.Expo, t.Gdm, t.Rfc, t.Secondary, t.Primary, t.Tertiary, t.Fclk, t.Validate }
                .All(x => InRange(x, 5, 180)))
                return false;
            // The SoC values bound each other: SocStart ≤ SocNegative ≤ SocMax, with SocStart ≥
            // 0.9 and SocMax ≤ 1.25. The defaults 1.1, 1.15 and 1.2 pass. VdimmMaxBdieFan may not
            // be below VdimmMax.
            if (!InRange(v.SocStart, 0.9, v.SocMax) || !InRange(v.SocMax, v.SocStart, 1.25)
                || !InRange(v.SocNegative, v.SocStart, v.SocMax) || !InRange(v.VddgMax, 0.8, 1.15)
                || !InRange(v.VddgBelowSoc, 0, 0.2) || !InRange(v.VddpMax, 0.8, 1.1)
                || !InRange(v.VddpBelowVdimm, 0, 0.3) || !InRange(v.VdimmMax, 1.2, 1.5)
                || !InRange(v.VdimmMaxBdieFan, v.VdimmMax, 1.5))
                return false;
            // Fclk.Sweet must not exceed Fclk.Top, and both must lie from 1400 to 2100. The
            // defaults are 1800 and 1900.
            if (!InRange(Fclk.Sweet, 1400, Fclk.Top) || !InRange(Fclk.Top, Fclk.Sweet, 2100)
                || !InRange(MinMt, 2400, 3600))
                return false;
            // The pattern also rejects a null array. One to three values are allowed, each from
            // 100 to 400 and strictly decreasing: 160, 140 passes, but 140, 160 or 160, 160 fails.
            if (RfcNs is not { Length: >= 1 and <= 3 }
                || !RfcNs.Select((n, i) => InRange(n, 100, 400) && (i == 0 || n < RfcNs[i - 1])).All(ok => ok))
                return false;
            // Low and High share the CL, RCD and RP range of 12 to 22. UpToMt must lie from 3000
            // to 4400, and the default 3666 sits inside it.
            if (!InRange(Primary.UpToMt, 3000, 4400)
                || !new[] { Primary.Low, Primary.High }.All(p => InRange(p.Cl, 12, 22) && InRange(p.Rcd, 12, 22)
                    && InRange(p.Rp, 12, 22))
                || !InRange(Primary.Rtp, 4, 16) || !InRange(Primary.RasMin, 20, 50))
                return false;
            if (!new[] { Secondary.Full, Secondary.Mild }.All(
                    s => InRange(s.Rrds, 4, 16) && InRange(s.Rrdl, 4, 16) && InRange(s.Rtp, 4, 16))
                || !InRange(Secondary.FawMin, 16, 48) || !InRange(Secondary.Wtrs, 2, 8)
                || !InRange(Secondary.Wtrl, 6, 16))
                return false;
            // Both the Full and Mild turnaround sets must pass. The defaults 3/9/3 and 4/10/4 do.
            return new[] { Tertiary.Full, Tertiary.Mild }.All(
                t => InRange(t.Scl, 1, 8) && InRange(t.Rdwr, 4, 16) && InRange(t.Wrrd, 1, 8));
        }

        internal static bool InRange(double v, double lo, double hi) => v >= lo && v <= hi;
    }

    internal sealed class IntelData
    {
        public IntelTestMin TestMin { get; set; } = new();
        public double SaBal { get; set; } = 1.25;
        public double SaMax { get; set; } = 1.3;
        public double TxVddqBal { get; set; } = 1.35;
        public double TxVddqMax { get; set; } = 1.4;
        public double Vdd2Bal { get; set; } = 1.35;
        public double Vdd2Max { get; set; } = 1.4;
        public double VddMax { get; set; } = 1.4;
        public double VddMaxFan { get; set; } = 1.45;
        public double Ddr4SaBal { get; set; } = 1.25;
        public double Ddr4SaMax { get; set; } = 1.3;
        public double Ddr4IoBal { get; set; } = 1.35;
        public double Ddr4IoMax { get; set; } = 1.4;
        public int Ddr4Gear1UpToMt { get; set; } = 3600;
        public double[] Ddr5RfcRatios { get; set; } = [0.85, 0.75];
        public int MicrocodeMin { get; set; } = 299;

        /// <summary>
        /// It uses the same early-out pattern as Ddr4Data.Sane(). Each of the eight test minimums
        /// must lie from 5 to 180.
        /// </summary>
        internal bool Sane()
        {
            var t = TestMin;
            if (!new[] { t.Cpu, t.Expo, t.Cr, t.Rfc, t.Secondary, t.Primary, t.Refi, t.Validate }
                .All(x => InRange(x, 5, 180)))
                return false;
            // Each Bal/Max pair must satisfy Bal ≤ Max inside fixed limits. For example, SaBal
            // 1.25 ≤ SaMax 1.3 ≤ 1.3 passes, but SaMax 1.35 fails. VddMaxFan may not be below
            // VddMax.
            if (!InRange(SaBal, 1.0, SaMax) || !InRange(SaMax, SaBal, 1.3)
                || !InRange(TxVddqBal, 1.1, TxVddqMax) || !InRange(TxVddqMax, TxVddqBal, 1.45)
                || !InRange(Vdd2Bal, 1.1, Vdd2Max) || !InRange(Vdd2Max, Vdd2Bal, 1.45)
                || !InRange(VddMax, 1.1, VddMaxFan) || !InRange(VddMaxFan, VddMax, 1.45)
                || !InRange(Ddr4SaBal, 1.0, Ddr4SaMax) || !InRange(Ddr4SaMax, Ddr4SaBal, 1.3)
                || !InRange(Ddr4IoBal, 1.0, Ddr4IoMax) || !InRange(Ddr4IoMax, Ddr4IoBal, 1.45)
                || !InRange(Ddr4Gear1UpToMt, 3200, 4000))
                return false;
            // One to three ratios, each from 0.6 to 0.95 and strictly decreasing: 0.85, 0.75
            // passes. MicrocodeMin must lie from 256 to 512.
            return Ddr5RfcRatios is { Length: >= 1 and <= 3 }
                && Ddr5RfcRatios.Select((r, i) => InRange(r, 0.6, 0.95)
                    && (i == 0 || r < Ddr5RfcRatios[i - 1])).All(ok => ok)
                && InRange(MicrocodeMin, 256, 512);
        }

        internal static bool InRange(double v, double lo, double hi) => v >= lo && v <= hi;
    }

    internal sealed class IntelTestMin
    {
        public int Cpu { get; set; } = 15;
        public int Expo { get; set; } = 20;
        public int Cr { get; set; } = 20;
        public int Rfc { get; set; } = 15;
        public int Secondary { get; set; } = 15;
        public int Primary { get; set; } = 30;
        public int Refi { get; set; } = 60;
        public int Validate { get; set; } = 45;
    }

    internal sealed class Ddr4TestMin
    {
        public int Expo { get; set; } = 20;
        public int Gdm { get; set; } = 20;
        public int Rfc { get; set; } = 15;
        public int Secondary { get; set; } = 15;
        public int Primary { get; set; } = 30;
        public int Tertiary { get; set; } = 15;
        public int Fclk { get; set; } = 15;
        public int Validate { get; set; } = 45;
    }

    internal sealed class VoltData
    {
        public double SocMax { get; set; } = 1.2;
        public double SocStart { get; set; } = 1.1;
        public double SocNegative { get; set; } = 1.15;
        public double VddgMax { get; set; } = 1.1;
        public double VddgBelowSoc { get; set; } = 0.05;
        public double VddpMax { get; set; } = 1.05;
        public double VddpBelowVdimm { get; set; } = 0.1;
        public double VdimmMax { get; set; } = 1.45;
        public double VdimmMaxBdieFan { get; set; } = 1.5;
    }

    internal sealed class FclkData
    {
        public int Sweet { get; set; } = 1800;
        public int Top { get; set; } = 1900;
    }

    internal sealed class Ddr4Primary
    {
        public int UpToMt { get; set; } = 3666;
        public Ddr4Cas Low { get; set; } = new Ddr4Cas { Cl = 14, Rcd = 15, Rp = 15 };
        public Ddr4Cas High { get; set; } = new Ddr4Cas { Cl = 16, Rcd = 16, Rp = 16 };
        public uint Rtp { get; set; } = 8;
        public uint RasMin { get; set; } = 28;
    }

    internal sealed class Ddr4Cas
    {
        public uint Cl { get; set; }
        public uint Rcd { get; set; }
        public uint Rp { get; set; }
    }

    internal sealed class Ddr4Secondary
    {
        public Ddr4Rrd Full { get; set; } = new Ddr4Rrd { Rrds = 4, Rrdl = 6, Rtp = 6 };
        public Ddr4Rrd Mild { get; set; } = new Ddr4Rrd { Rrds = 6, Rrdl = 8, Rtp = 8 };
        public uint FawMin { get; set; } = 16;
        public uint Wtrs { get; set; } = 4;
        public uint Wtrl { get; set; } = 12;
    }

    internal sealed class Ddr4Rrd
    {
        public uint Rrds { get; set; }
        public uint Rrdl { get; set; }
        public uint Rtp { get; set; }
    }

    internal sealed class Ddr4Tertiary
    {
        public Ddr4Turn Full { get; set; } = new Ddr4Turn { Scl = 3, Rdwr = 9, Wrrd = 3 };
        public Ddr4Turn Mild { get; set; } = new Ddr4Turn { Scl = 4, Rdwr = 10, Wrrd = 4 };
    }

    internal sealed class Ddr4Turn
    {
        public uint Scl { get; set; }
        public uint Rdwr { get; set; }
        public uint Wrrd { get; set; }
    }

    internal sealed class MicroData
    {
        public int BaselineMin { get; set; } = 5;
        public int ShortMin { get; set; } = 5;
        public int ShortMinLong { get; set; } = 10;
    }

    /// <summary>
    /// One menu location row sent by the server. Vendor and Platform use "*" as a wildcard, and an
    /// empty Board matches any board.
    /// </summary>
    internal sealed class MenuFix
    {
        public string Vendor { get; set; } = "*";
        public string Platform { get; set; } = "*";
        public string Board { get; set; } = "";
        public string Key { get; set; } = "";
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";

        public bool Sure { get; set; }
        public Dictionary<string, string>? Note { get; set; }

        /// <summary>
        /// Key must match exactly and case-sensitively. Vendor compares ignoring case, and Platform
        /// compares exactly against the "intel", "am4" or "am5" that FindMenu derives; intel wins
        /// over am4. Board is a case-insensitive substring test, so Board "B650" matches a board
        /// string "ROG STRIX B650E-F".
        /// </summary>
        internal bool Matches(string vendor, string board, string key, string platform)
            => Key == key
                && (Vendor == "*" || string.Equals(Vendor, vendor, StringComparison.OrdinalIgnoreCase))
                && (Platform == "*" || Platform == platform)
                && (Board.Length == 0 || board.Contains(Board, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Key must be 1 to 16 lowercase letters or digits. Vendor and Platform must be one of the
        /// listed spellings exactly, so "asus" fails here even though Matches compares vendors
        /// ignoring case.
        /// </summary>
        internal bool Valid()
            => System.Text.RegularExpressions.Regex.IsMatch(Key, "^[a-z0-9]{1,16}$")
                && Vendor is "ASUS" or "MSI" or "Gigabyte" or "ASRock" or "*"
                && Platform is "am5" or "am4" or "intel" or "*"
                && Path.Length is >= 1 and <= 200 && Name.Length is >= 1 and <= 120
                && Board.Length <= 60
                && (Note == null || Note.Values.All(v => v.Length <= 300));
    }

    internal sealed class TestMinData
    {
        public int Expo { get; set; } = 20;
        public int Gdm { get; set; } = 20;
        public int Rfc { get; set; } = 15;
        public int Secondary { get; set; } = 30;
        public int Primary { get; set; } = 60;
        public int Tertiary { get; set; } = 15;
        public int Refi { get; set; } = 60;
        public int Fclk { get; set; } = 15;
        public int Validate { get; set; } = 45;
    }

    internal sealed class ExpoData
    {
        public int AboveMt { get; set; } = 6100;
        public int TargetMt { get; set; } = 6000;
    }

    internal sealed class RfcData
    {
        public double StartNs { get; set; } = 160;
        public double FloorNs { get; set; } = 130;
        public uint Step { get; set; } = 32;
        public int Rungs { get; set; } = 3;
        public double SbRatio { get; set; } = 0.8;
    }

    internal sealed class SecondaryData
    {
        public uint Rrds { get; set; } = 8;
        public uint Rrdl { get; set; } = 8;
        public uint FawMin { get; set; } = 32;
        public uint Wtrs { get; set; } = 8;
        public uint Wtrl { get; set; } = 24;
        public uint Wr { get; set; } = 48;
        public uint Rtp { get; set; } = 14;
        public uint RasMin { get; set; } = 48;
    }

    internal sealed class PrimaryData
    {
        public uint Goal { get; set; } = 36;
        public uint GoalAbove { get; set; } = 38;
        public int AboveMt { get; set; } = 6050;
        public uint Step { get; set; } = 2;
        public int Rungs { get; set; } = 3;
        public uint Cl { get; set; } = 28;
        public double ClDimmBelow { get; set; } = 50;
    }

    internal sealed class TertiaryData
    {
        public uint Rdrdscl { get; set; } = 5;
        public uint Wrwrscl { get; set; } = 5;
        public uint Rdwr { get; set; } = 16;
        public uint Wrrd { get; set; } = 2;
    }

    internal sealed class RefiData
    {
        public double CoolBelow { get; set; } = 50;
        public uint Cool { get; set; } = 65535;
        public double WarmUpTo { get; set; } = 55;
        public uint Warm { get; set; } = 50000;
        public uint Hot { get; set; } = 32767;
    }

    internal static bool InRange(double v, double lo, double hi) => v >= lo && v <= hi;

    /// <summary>
    /// It is filled on first read of Current and replaced by a successful RefreshAsync.
    /// </summary>
    static BiosTuneRuleData? _current;
    /// <summary>
    /// This is 0 until the first RefreshAsync call sets it to 1.
    /// </summary>
    static int _refreshed;

    /// <summary>
    /// The first menu row, in list order, that matches the vendor, board, key
    /// and platform (intel, am4 or am5).
    /// </summary>
    public MenuFix? FindMenu(string vendor, string board, string key, bool am4, bool intel = false)
        => Menus.FirstOrDefault(m => m.Matches(vendor ?? "", board ?? "", key,
            intel ? "intel" : am4 ? "am4" : "am5"));

    /// <summary>The active ruleset: the stored copy if it passes Sane(), else the compiled defaults.</summary>
    public static BiosTuneRuleData Current => _current ??=
        BiosTuneStore.LoadRules() is { } cached && cached.Sane() ? cached : new BiosTuneRuleData();

    /// <summary>Fetch the rules from the server, once per session, best effort. Accepted only if it passes Sane().</summary>
    public static async Task RefreshAsync()
    {
        // The flag is set before the fetch, so a failed or rejected fetch is not retried in the
        // same process.
        if (Interlocked.Exchange(ref _refreshed, 1) == 1)
            return;
        try
        {
            var result = await FriendsApi.CallAsync("bios_rules").ConfigureAwait(false);
            // Without an OK result and a "ddr5am5" section that deserializes to a non-null object,
            // nothing changes. A JSON null there ends the refresh quietly.
            if (!result.Ok || !result.Root.TryGetProperty("ddr5am5", out var section)
                || JsonSerializer.Deserialize<BiosTuneRuleData>(section, ServerJson) is not { } data)
                return;
            // An absent section leaves whatever the ddr5am5 object held, or the default. A JSON
            // null becomes a fresh default instance.
            if (result.Root.TryGetProperty("ddr4am4", out var am4))
                data.Ddr4 = JsonSerializer.Deserialize<Ddr4Data>(am4, ServerJson) ?? new Ddr4Data();
            if (result.Root.TryGetProperty("intel", out var intel))
                data.Intel = JsonSerializer.Deserialize<IntelData>(intel, ServerJson) ?? new IntelData();
            if (result.Root.TryGetProperty("micro", out var micro))
                data.Micro = JsonSerializer.Deserialize<MicroData>(micro, ServerJson) ?? new MicroData();
            // Menus are replaced only when "menus" is a JSON array. Any other kind leaves the rows
            // from the ddr5am5 object or the empty default.
            if (result.Root.TryGetProperty("menus", out var menus) && menus.ValueKind == JsonValueKind.Array)
                data.Menus = JsonSerializer.Deserialize<List<MenuFix>>(menus, ServerJson) ?? [];
            // If "version" exists but is not a string or null, GetString throws and the catch
            // below keeps the current rules.
            data.Version = result.Root.TryGetProperty("version", out var version) ? version.GetString() ?? "?" : "?";
            // A candidate that fails any range is dropped before it is stored, so the store and
            // Current only receive checked data.
            if (!data.Sane())
                return;
            // Saving comes first, so the next process start loads this copy through Current.
            // Assigning _current then switches the running process to it.
            BiosTuneStore.SaveRules(data);
            _current = data;
        }
        catch
        {
            // Offline or parse failure. The current rules stay.
        }
    }

    /// <summary>
    /// This checks the top-level sections first and ends with Ddr4.Sane() and Intel.Sane(), so all
    /// three blocks must pass.
    /// </summary>
    internal bool Sane()
    {
        var t = TestMin;
        if (!new[] { t.Expo, t.Gdm, t.Rfc, t.Secondary, t.Primary, t.Tertiary, t.Refi, t.Fclk, t.Validate }
            .All(x => InRange(x, 5, 180)))
            return false;
        // Rfc.FloorNs may not exceed Rfc.StartNs: 130 ≤ 160 passes. Step, Rungs and SbRatio each
        // have fixed ranges.
        if (!InRange(Expo.AboveMt, 5000, 9000) || !InRange(Expo.TargetMt, 4800, 8000)
            || !InRange(Rfc.StartNs, 100, 300) || !InRange(Rfc.FloorNs, 90, Rfc.StartNs)
            || !InRange(Rfc.Step, 4, 128) || !InRange(Rfc.Rungs, 1, 6) || !InRange(Rfc.SbRatio, 0.5, 1.0))
            return false;
        // Primary.GoalAbove must be at least Primary.Goal and at most 52: 38 ≥ 36 passes.
        // Secondary timings fall into a 4 to 16 group and an 8 to 96 group.
        if (!new[] { Secondary.Rrds, Secondary.Rrdl, Secondary.Wtrs }.All(x => InRange(x, 4, 16))
            || !new[] { Secondary.FawMin, Secondary.Wtrl, Secondary.Wr, Secondary.Rtp, Secondary.RasMin }
                .All(x => InRange(x, 8, 96))
            || !InRange(Primary.Goal, 28, 48) || !InRange(Primary.GoalAbove, Primary.Goal, 52)
            || !InRange(Primary.AboveMt, 5000, 9000) || !InRange(Primary.Step, 1, 4)
            || !InRange(Primary.Rungs, 1, 6) || !InRange(Primary.Cl, 26, 40)
            || !InRange(Primary.ClDimmBelow, 35, 60))
            return false;
        // The Refi values must keep Cool > Warm > Hot, with Cool ≤ 65535 and Hot ≥ 8000: 65535 >
        // 50000 > 32767 passes. CoolBelow must not exceed WarmUpTo, and both must lie from 35 to
        // 70: 50 and 55 pass.
        if (!new[] { Tertiary.Rdrdscl, Tertiary.Wrwrscl, Tertiary.Wrrd }.All(x => InRange(x, 1, 16))
            || !InRange(Tertiary.Rdwr, 8, 32)
            || !InRange(Refi.CoolBelow, 35, Refi.WarmUpTo) || !InRange(Refi.WarmUpTo, Refi.CoolBelow, 70)
            || Refi.Cool <= Refi.Warm || Refi.Warm <= Refi.Hot || Refi.Cool > 65535 || Refi.Hot < 8000)
            return false;
        // A null Fclk array fails the pattern. ShortMinLong must be at least ShortMin: 10 ≥ 5
        // passes.
        if (Fclk is not { Length: >= 1 }
            || !Fclk.Select((f, i) => InRange(f, 1800, 2400) && (i == 0 || f > Fclk[i - 1])).All(ok => ok)
            || !InRange(Micro.BaselineMin, 1, 30) || !InRange(Micro.ShortMin, 1, 30)
            || !InRange(Micro.ShortMinLong, Micro.ShortMin, 30) || Menus.Count > 200
            || !Menus.All(m => m.Valid()))
            return false;
        return Ddr4.Sane() && Intel.Sane();
    }
}

/// <summary>
/// One change in one attempt, machine readable so the
/// end of check can say exactly what changed and what remains.
/// </summary>
internal sealed class BiosTuneChange
{
    public string Option { get; init; } = "";
    public string Short { get; init; } = "";
    public bool Sure { get; init; }
    public int Rung { get; init; }
    public string Now { get; init; } = "";
    /// <summary>
    /// Target alone is settable after construction. Same compares Now and Target as exact strings,
    /// so "1.10" and "1.1" count as different.
    /// </summary>
    public string Target { get; set; } = "";

    /// <summary>True when the current value already equals the target. Not serialized.</summary>
    [JsonIgnore]
    public bool Same => Now == Target;

    public string Key { get; init; } = "";
    public string Path { get; init; } = "";
    public string Note { get; init; } = "";
    public string Menu { get; init; } = "";
}

/// <summary>
/// One attempt in the flow, in apply order.
/// </summary>
internal sealed class BiosTuneStepPlan
{
    public int Number { get; init; }
    public string Title { get; init; } = "";
    public string Why { get; init; } = "";
    public IReadOnlyList<BiosTuneChange> Changes { get; init; } = Array.Empty<BiosTuneChange>();

    /// <summary>
    /// The folder path shared by the largest group of changes, taken from the
    /// change list; empty when there are no changes.
    /// </summary>
    public string Path
    {
        get
        {
            // GroupBy keeps first-appearance order and OrderByDescending is stable, so on a tie
            // the path seen first wins. Paths A, B, B, A give A.
            return Changes.Count == 0 ? ""
                : Changes.GroupBy(c => c.Path).OrderByDescending(g => g.Count()).First().Key;
        }
    }

    public string Risk { get; init; } = "low";
    public int TestMinutes { get; init; }
    public bool Skip { get; init; }
}
