/*
 * Saves and changes network settings for wired Ethernet adapters, the multimedia system profile
 * and global TCP, and can later put them back. Apply goes through Run to ApplyAll, which first
 * creates a snapshot key under HKLM and then works in order: adapter driver properties and
 * PnPCapabilities, then the multimedia values, then TCP through netsh. Each original value is
 * saved only on the first Apply, so repeated Applies keep the values from before any change.
 * Restore goes through Run to RestoreAll, which replays the snapshot and then deletes it. Every
 * step adds a Polish and an English line to parallel builders that form the Report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using lanneren.Core;

namespace lanneren.Scripts.Basic;

/// <summary>
/// Sieć bez wyboru — świadoma zmiana ustawień karty. Tylko odwracalne zmiany:
/// 1) FIZYCZNY Ethernet (filtruje WiFi/wirtualne), 2) wyłączenie oszczędzania energii karty,
/// 3) TCP autotuning normal + heurystyki off, 4) rejestr multimediów
/// NetworkThrottlingIndex = 0xFFFFFFFF + podopcja „Priorytet CPU dla gry".
/// Przywracanie przywraca dokładnie to, co było przed użyciem skryptu.
/// </summary>
internal static class BasicNetworkBoost
{
    /// <summary>
    /// Outcome text of one Apply or Restore run: Pl and En carry the same messages in two
    /// languages, and Debug gets the English lines again because Append copies enLine into it.
    /// </summary>
    internal readonly struct Report
    {
        public string Pl { get; init; }
        public string En { get; init; }
        public string Debug { get; init; }
    }

    /// <summary>
    /// Choices for Apply; Restore passes default, so both flags are false there, but the restore
    /// path never reads them.
    /// </summary>
    internal readonly struct Options
    {
        // Wyłączenie moderacji przerwań jest osobną podopcją.
        public bool InterruptModerationOff { get; init; }
        /// <summary>
        /// When true, ApplyMultimedia writes SystemResponsiveness=0; when false, it puts back the
        /// first-snapshot value, or deletes the value if it did not exist then.
        /// </summary>
        public bool GamePriority { get; init; }
    }

    /// <summary>
    /// One adapter found under the class key: Slot is its four-digit subkey name, InstanceId its
    /// DeviceInstanceID (used for the Enum path and as the snapshot subkey), Label the text shown
    /// in reports.
    /// </summary>
    private readonly struct Nic
    {
        public Nic(string slot, string instanceId, string label) { Slot = slot; InstanceId = instanceId; Label = label; }
        public string Slot { get; }
        public string InstanceId { get; }
        public string Label { get; }
    }

    /// <summary>
    /// Bits of the adapter's Characteristics value tested by IsPhysicalEthernet: the physical bit
    /// must be set and the virtual and filter bits must be clear.
    /// </summary>
    private const int NcfVirtual = 0x00000001;
    private const int NcfPhysical = 0x00000004;
    private const int NcfFilter = 0x00000400;
    /// <summary>
    /// Required value of *IfType, or of IfType when the starred value is missing.
    /// </summary>
    private const int IfTypeEthernet = 6;
    /// <summary>
    /// Only accepted positive *PhysicalMediaType; zero or a missing value also passes.
    /// </summary>
    private const int Media8023 = 14;
    private const int PnpAwake = 0x18; // system may not turn the adapter off to save power

    /// <summary>
    /// Class key whose numbered subkeys are the per-adapter driver keys enumerated by
    /// FindPhysicalEthernet and written by ApplyNic.
    /// </summary>
    private static readonly string ClassPath = "SYSTEM\\CurrentControlSet\\Control\\Class\\" +
        "{4d36e972-e325-11ce-bfc1-08002be10318}";
    private static readonly string MmPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\" +
        "Multimedia\\SystemProfile";
    /// <summary>
    /// Snapshot root: it exists from the first Apply until Restore deletes the whole tree, and
    /// HasSnapshot tests for it.
    /// </summary>
    private static readonly string SnapPath = "SOFTWARE\\LanneRen\\BasicNetBoost";
    /// <summary>
    /// Compared by ordinal equality with entries of Keywords, so it must match that list entry
    /// exactly.
    /// </summary>
    private static readonly string InterruptModeration = "*InterruptModeration";

    // NIC property keywords. Each is applied ONLY when the adapter's own driver already defines it.
    private static readonly string[] Keywords =
    {
        "EnableGreenEthernet", "*EEE", "AdvancedEEE", "GigaLite", "PowerSavingMode",
        "*InterruptModeration", "*PMARPOffload", "*PMNSOffload", "*WakeOnPattern",
    };

    // Description words that mark an adapter as not a wired Ethernet card.
    private static readonly string[] NotEthernet =
    {
        "wi-fi", "wifi", "wireless", "wlan", "bluetooth", "virtual", "hyper-v", "miniport",
        "tap-windows", "vpn", "loopback", "kernel debug", "wan miniport",
    };

    /// <summary>
    /// Looks in the 64-bit HKLM view; any exception, such as denied access, is reported as no
    /// snapshot.
    /// </summary>
    public static bool HasSnapshot()
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? snap = hklm.OpenSubKey(SnapPath, false);
            return snap != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Both entry points share Run; Restore's default Options are never read on the restore path.
    /// </summary>
    public static Report Apply(Options opt) => Run(false, opt);
    public static Report Restore() => Run(true, default);

    /// <summary>
    /// Opens the 64-bit LocalMachine view and turns any exception into one report line, so callers
    /// get a Report instead of an exception, and lines written before the failure are kept.
    /// </summary>
    private static Report Run(bool restore, Options opt)
    {
        StringBuilder pl = new StringBuilder();
        StringBuilder en = new StringBuilder();
        StringBuilder dbg = new StringBuilder();

        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (restore) RestoreAll(hklm, pl, en, dbg);
            else ApplyAll(hklm, opt, pl, en, dbg);
        }
        catch (Exception ex)
        {
            Append(pl, en, dbg, "Sieć: błąd " + ex.Message, "Network: error " + ex.Message);
        }

        // Append separates lines with single spaces, so Trim only strips the ends.
        string debug = dbg.ToString().Trim();

        return new Report
        {
            Pl = pl.ToString().Trim(),
            En = en.ToString().Trim(),
            Debug = debug,
        };
    }

    /// <summary>
    /// The snapshot key is created before anything else so each later step can save originals into
    /// it. No adapter found only adds a line, and multimedia and TCP still run; an exception in a
    /// step skips all later steps and ends up in Run's catch.
    /// </summary>
    private static void ApplyAll(RegistryKey hklm, Options opt, StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        // CreateSubKey can return null; throw so the error reaches the report.
        using RegistryKey snap = hklm.CreateSubKey(SnapPath, true)
            ?? throw new InvalidOperationException("snapshot");
        List<Nic> nics = FindPhysicalEthernet(hklm);
        if (nics.Count == 0)
            Append(pl, en, dbg, "Brak fizycznej karty Ethernet.", "No physical Ethernet adapter.");

        foreach (Nic nic in nics)
            ApplyNic(hklm, snap, nic, opt, pl, en, dbg);

        ApplyMultimedia(hklm, snap, opt, pl, en, dbg);
        ApplyTcp(snap, pl, en, dbg);
    }

    /// <summary>
    /// For each keyword the driver supports, saves the original and then forces it to zero with a
    /// readback check. Unsupported keywords are only listed, interrupt moderation follows its
    /// sub-option, and PnPCapabilities is handled last before one summary line per adapter.
    /// </summary>
    private static void ApplyNic(RegistryKey hklm, RegistryKey snap, Nic nic, Options opt,
        StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        using RegistryKey? nicKey = hklm.OpenSubKey(ClassPath + "\\" + nic.Slot, true);
        if (nicKey == null)
        {
            Append(pl, en, dbg, nic.Label + ": brak klucza karty.", nic.Label + ": adapter key missing.");
            return;
        }

        List<string> applied = new List<string>();
        List<string> missing = new List<string>();
        List<string> mismatch = new List<string>();
        bool imOff = false;

        // Example: a driver defining only *EEE and *InterruptModeration, with
        // InterruptModerationOff false, gives applied=[*EEE], imOff=true and the other seven
        // keywords in missing.
        foreach (string keyword in Keywords)
        {
            if (!KeywordSupported(nicKey, keyword)) { missing.Add(keyword); continue; }
            // With the sub-option off the keyword is neither saved nor written; RestoreProp brings
            // back a value saved by an earlier Apply and removes that entry, so a later Restore
            // will not replay it. Its status string is discarded here.
            if (keyword == InterruptModeration && !opt.InterruptModerationOff)
            {
                imOff = true;
                // Sub-option off: put back any value saved by an earlier apply.
                RestoreProp(snap, nic, nicKey, keyword);
                continue;
            }

            // Saving must come before the write, or the snapshot would hold the zero instead of
            // the driver's value.
            RememberProp(snap, nic, nicKey, keyword);
            if (TryWriteOff(nicKey, keyword, out string read)) applied.Add(keyword);
            else mismatch.Add(keyword + "=" + read);
        }

        // PnPCapabilities: keeps Windows from powering the adapter down.
        string pnp = ApplyPnp(hklm, snap, nic);

        string plOk = applied.Count == 0 ? "brak" : string.Join(", ", applied);
        string enOk = applied.Count == 0 ? "none" : string.Join(", ", applied);
        // Empty lists are reported with a phrase rather than an empty join.
        string plMissing = missing.Count == 0 ? "wszystkie z listy są na karcie" : string.Join(", ", missing);
        string enMissing = missing.Count == 0 ? "this adapter has all of them" : string.Join(", ", missing);
        string plMismatch = mismatch.Count == 0 ? "" : " Nie potwierdzono: " + string.Join(", ", mismatch) + ".";
        string enMismatch = mismatch.Count == 0 ? "" : " Readback mismatch: " + string.Join(", ", mismatch) + ".";
        string plIm = imOff ? " Moderacja przerwań bez zmian (podopcja wyłączona)." : "";
        string enIm = imOff ? " Interrupt moderation left as is (sub-option off)." : "";
        Append(pl, en, dbg,
            nic.Label + ": ustawiono " + plOk + ". Karta nie wspiera: " + plMissing +
                ". PnPCapabilities=" + pnp + "." + plMismatch + plIm,
            nic.Label + ": set " + enOk + ". Not on this adapter: " + enMissing +
                ". PnPCapabilities=" + pnp + "." + enMismatch + enIm);
    }

    // Puts one NIC property back to its value from before the script was first applied. A value the
    // user had already set and this build did not change is never touched.
    private static string RestoreProp(RegistryKey snap, Nic nic, RegistryKey nicKey, string keyword)
    {
        // Same key derivation as RememberProp (InstanceId when known, else slot, passed through
        // SafeId), so both reach the same snapshot subkey.
        string adapterKey = SafeId(nic.InstanceId.Length > 0 ? nic.InstanceId : nic.Slot);
        using RegistryKey? props = snap.OpenSubKey("Adapters\\" + adapterKey + "\\Props", true);
        string? raw = props?.GetValue(keyword) as string;
        // Nothing saved means nothing is written; the result only reports the current value.
        if (raw == null) return "untouched=" + FormatValue(nicKey.GetValue(keyword));

        // A missing kind marker is treated as a string value.
        string kind = props!.GetValue(keyword + ".kind") as string ?? "sz";
        // The absent marker means the value did not exist before the first save, so it is deleted
        // instead of written. A dword that fails to parse falls back to a string write.
        if (raw == "__absent__" || kind == "absent") nicKey.DeleteValue(keyword, false);
        else if (kind == "dword" && int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out int dw))
            nicKey.SetValue(keyword, dw, RegistryValueKind.DWord);
        else nicKey.SetValue(keyword, raw, RegistryValueKind.String);
        // Dropping both entries keeps RestoreNic from replaying this keyword, and lets a later
        // RememberProp save it afresh.
        props.DeleteValue(keyword, false);
        props.DeleteValue(keyword + ".kind", false);
        return "restored=" + FormatValue(nicKey.GetValue(keyword));
    }

    /// <summary>
    /// Returns a status string instead of throwing: "brak instancji" without an instance id, "błąd"
    /// on any exception, "?" for an empty readback, else the value read back (24 for 0x18).
    /// </summary>
    private static string ApplyPnp(RegistryKey hklm, RegistryKey snap, Nic nic)
    {
        if (string.IsNullOrWhiteSpace(nic.InstanceId)) return "brak instancji";
        string enumKey = "SYSTEM\\CurrentControlSet\\Enum\\" + nic.InstanceId + "\\Device Parameters";
        try
        {
            using RegistryKey adapter = hklm.CreateSubKey(enumKey, true)
                ?? throw new InvalidOperationException("pnp");

            string adapterKey = SafeId(nic.InstanceId);
            using RegistryKey state = snap.CreateSubKey("Adapters\\" + adapterKey, true)!;
            if (state.GetValue("InstanceId") == null)
                state.SetValue("InstanceId", nic.InstanceId, RegistryValueKind.String);

            // PnPSaved makes this a first-Apply-only save; PnPPresent records whether the value
            // existed, and PnP is stored only when the old value read as an int.
            if (state.GetValue("PnPSaved") == null)
            {
                object? old = adapter.GetValue("PnPCapabilities");
                state.SetValue("PnPSaved", 1, RegistryValueKind.DWord);
                state.SetValue("PnPPresent", old == null ? 0 : 1, RegistryValueKind.DWord);
                if (old is int oldValue) state.SetValue("PnP", oldValue, RegistryValueKind.DWord);
            }

            adapter.SetValue("PnPCapabilities", PnpAwake, RegistryValueKind.DWord);
            string now = FormatValue(adapter.GetValue("PnPCapabilities"));
            return now.Length == 0 ? "?" : now;
        }
        catch (Exception) { return "błąd"; }
    }

    /// <summary>
    /// A null key from CreateSubKey throws, which Run reports and which skips ApplyTcp.
    /// </summary>
    private static void ApplyMultimedia(RegistryKey hklm, RegistryKey snap, Options opt,
        StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        using RegistryKey mm = hklm.CreateSubKey(MmPath, true)
            ?? throw new InvalidOperationException("mm");

        // Snapshot the original values once: if they already exist, restoring must put THOSE
        // values back, not delete them. Same first-run-only save as the TCP settings.
        if (snap.GetValue("MmSaved") == null)
        {
            snap.SetValue("MmSaved", 1, RegistryValueKind.DWord);
            RememberDword(snap, mm, "NetworkThrottlingIndex", "MmThrottle");
            RememberDword(snap, mm, "SystemResponsiveness", "MmResp");
        }

        // Writing -1 as a DWORD stores the bit pattern 0xFFFFFFFF.
        mm.SetValue("NetworkThrottlingIndex", -1, RegistryValueKind.DWord);
        if (opt.GamePriority)
            mm.SetValue("SystemResponsiveness", 0, RegistryValueKind.DWord);
        else
            RestoreDword(snap, mm, "MmResp", "MmRespPresent", "SystemResponsiveness");

        string throttle = FormatValue(mm.GetValue("NetworkThrottlingIndex"));
        string resp = FormatValue(mm.GetValue("SystemResponsiveness"));
        if (resp.Length == 0) resp = "brak";
        // FormatValue renders ints as unsigned, so -1 already shows as 4294967295; a string "-1"
        // is shown the same way.
        if (throttle == "4294967295" || throttle == "-1") throttle = "4294967295";
        string plIm = opt.GamePriority ? " (oczekiwano 0)" : " (bez zmian, podopcja wyłączona)";
        string enIm = opt.GamePriority ? " (want 0)" : " (left as is, sub-option off)";
        Append(pl, en, dbg,
            "Rejestr: NetworkThrottlingIndex=" + throttle + " (oczekiwano 4294967295), SystemResponsiveness=" +
                resp + plIm + ".",
            "Registry: NetworkThrottlingIndex=" + throttle + " (want 4294967295), SystemResponsiveness=" +
                resp + enIm + ".");
    }

    /// <summary>
    /// Also reads the settings back after setting them, with "?" when netsh output can't be parsed
    /// or RunNetsh returned an empty string. A parse failure at save time stores an empty string,
    /// and RestoreTcp then skips that setting because its token filters turn empty into empty.
    /// </summary>
    private static void ApplyTcp(RegistryKey snap, StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        // Save the user's CURRENT global TCP settings before the first touch, so Restore can put
        // autotuning/heuristics back instead of hardcoding defaults. Parsed output is Polish or English
        // depending on Windows language.
        if (snap.GetValue("TcpSaved") == null)
        {
            snap.SetValue("TcpAuto", ParseAuto(RunNetsh("interface tcp show global")) ?? "",
                RegistryValueKind.String);
            snap.SetValue("TcpHeur", ParseHeur(RunNetsh("interface tcp show heuristics")) ?? "",
                RegistryValueKind.String);
            snap.SetValue("TcpSaved", 1, RegistryValueKind.DWord);
        }
        RunNetsh("interface tcp set global autotuninglevel=normal");
        RunNetsh("interface tcp set heuristics disabled");

        string auto = ParseAuto(RunNetsh("interface tcp show global")) ?? "?";
        string heur = ParseHeur(RunNetsh("interface tcp show heuristics")) ?? "?";
        Append(pl, en, dbg,
            "TCP: autotuning=" + auto + " (oczekiwano normal), heurystyki=" + heur + " (oczekiwano disabled).",
            "TCP: autotuning=" + auto + " (want normal), heuristics=" + heur + " (want disabled).");
    }

    /// <summary>
    /// Restores each adapter subkey, then multimedia, then TCP, and only then deletes the snapshot
    /// tree, because those steps read from it. A second Restore therefore reports that nothing is
    /// saved.
    /// </summary>
    private static void RestoreAll(RegistryKey hklm, StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        using RegistryKey? snap = hklm.OpenSubKey(SnapPath, false);
        if (snap == null)
        {
            Append(pl, en, dbg, "Sieć: brak zapisu do przywrócenia.", "Network: nothing saved to restore.");
            return;
        }

        using RegistryKey? adapters = snap.OpenSubKey("Adapters", false);
        if (adapters != null)
        {
            foreach (string name in adapters.GetSubKeyNames())
            {
                using RegistryKey? ad = adapters.OpenSubKey(name, false);
                if (ad == null) continue;
                RestoreNic(hklm, ad, pl, en, dbg);
            }
        }

        RestoreMultimedia(hklm, snap, pl, en, dbg);
        RestoreTcp(snap, pl, en, dbg);
        // With false, a missing tree raises no error.
        hklm.DeleteSubKeyTree(SnapPath, false);

        Append(pl, en, dbg, "Przywrócono ustawienia sieci.", "Restored network settings.");
    }

    /// <summary>
    /// Finds the adapter by its saved InstanceId among the adapters that currently qualify as
    /// physical Ethernet. A subkey without InstanceId, or an adapter that no longer matches, gets
    /// the "adapter is gone" line and nothing is restored for it, including PnP.
    /// </summary>
    private static void RestoreNic(RegistryKey hklm, RegistryKey slot, StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        string instance = slot.GetValue("InstanceId") as string ?? "";
        Nic? nic = FindByInstance(hklm, instance);
        if (nic == null)
        {
            Append(pl, en, dbg, "Przywracanie: karta zniknęła.", "Restore: adapter is gone.");
            return;
        }

        using RegistryKey? nicKey = hklm.OpenSubKey(ClassPath + "\\" + nic.Value.Slot, true);
        using RegistryKey? saved = slot.OpenSubKey("Props", false);
        if (nicKey != null && saved != null)
        {
            // Names ending in ".kind" are type markers, so they are skipped; every other name is a
            // keyword, replayed with the same rules as RestoreProp.
            foreach (string keyword in saved.GetValueNames())
                if (!keyword.EndsWith(".kind", StringComparison.Ordinal))
                {
                    string raw = saved.GetValue(keyword) as string ?? "";
                    string kind = saved.GetValue(keyword + ".kind") as string ?? "sz";
                    if (raw == "__absent__" || kind == "absent") nicKey.DeleteValue(keyword, false);
                    else if (kind == "dword" && int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int dw))
                        nicKey.SetValue(keyword, dw, RegistryValueKind.DWord);
                    else nicKey.SetValue(keyword, raw, RegistryValueKind.String);
                }
        }

        // PnP is touched only when the first Apply recorded it: a missing or zero PnPPresent
        // deletes the value, otherwise the saved DWORD is written if it reads as an int.
        if (slot.GetValue("PnPSaved") is int && !string.IsNullOrWhiteSpace(instance))
        {
            string enumKey = "SYSTEM\\CurrentControlSet\\Enum\\" + instance + "\\Device Parameters";
            using RegistryKey? adapter = hklm.OpenSubKey(enumKey, true);
            if (adapter != null)
            {
                if (slot.GetValue("PnPPresent") is not int present || present == 0)
                    adapter.DeleteValue("PnPCapabilities", false);
                else if (slot.GetValue("PnP") is int pnp)
                    adapter.SetValue("PnPCapabilities", pnp, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// Returns without a report line when nothing was saved or the key can't be opened.
    /// </summary>
    private static void RestoreMultimedia(RegistryKey hklm, RegistryKey snap, StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        if (snap.GetValue("MmSaved") == null) return;
        using RegistryKey? mm = hklm.OpenSubKey(MmPath, true);
        if (mm == null) return;

        // The present-flag names are snapName+"Present", matching how RememberDword stored them.
        RestoreDword(snap, mm, "MmThrottle", "MmThrottlePresent", "NetworkThrottlingIndex");
        RestoreDword(snap, mm, "MmResp", "MmRespPresent", "SystemResponsiveness");

        Append(pl, en, dbg, "Rejestr multimediów przywrócony.", "Multimedia registry restored.");
    }

    /// <summary>
    /// Saved tokens pass through whitelists before being put into a netsh command line; anything
    /// else, including an empty save, is skipped.
    /// </summary>
    private static void RestoreTcp(RegistryKey snap, StringBuilder pl, StringBuilder en, StringBuilder dbg)
    {
        if (snap.GetValue("TcpSaved") == null) return;
        string autoLevel = SafeTcpToken(snap.GetValue("TcpAuto") as string);
        string heur = SafeHeurToken(snap.GetValue("TcpHeur") as string);
        if (autoLevel.Length > 0) RunNetsh("interface tcp set global autotuninglevel=" + autoLevel);
        if (heur.Length > 0) RunNetsh("interface tcp set heuristics " + heur);

        string auto = ParseAuto(RunNetsh("interface tcp show global")) ?? "?";
        string h = ParseHeur(RunNetsh("interface tcp show heuristics")) ?? "?";
        Append(pl, en, dbg,
            "TCP przywrócone: autotuning=" + auto + ", heurystyki=" + h + ".",
            "TCP restored: autotuning=" + auto + ", heuristics=" + h + ".");
    }

    /// <summary>
    /// First save wins per keyword. Each value is stored as a string plus a kind marker, for
    /// example DWORD 1 as "1" with "dword"; a missing value as "__absent__" with "absent"; a
    /// multi-string reduced by FormatValue to its first element with "sz".
    /// </summary>
    private static void RememberProp(RegistryKey snap, Nic nic, RegistryKey nicKey, string keyword)
    {
        string adapterKey = SafeId(nic.InstanceId.Length > 0 ? nic.InstanceId : nic.Slot);
        using RegistryKey adapter = snap.CreateSubKey("Adapters\\" + adapterKey, true)!;
        // InstanceId is recorded once and only when known; RestoreNic needs it to find the adapter
        // again.
        if (adapter.GetValue("InstanceId") == null && nic.InstanceId.Length > 0)
            adapter.SetValue("InstanceId", nic.InstanceId, RegistryValueKind.String);
        using RegistryKey props = adapter.CreateSubKey("Props", true)!;
        if (props.GetValue(keyword) != null) return; // original value already saved - never overwrite with ours

        object? old = nicKey.GetValue(keyword);
        if (old == null)
        {
            props.SetValue(keyword, "__absent__", RegistryValueKind.String);
            props.SetValue(keyword + ".kind", "absent", RegistryValueKind.String);
            return;
        }

        RegistryValueKind kind = nicKey.GetValueKind(keyword);
        props.SetValue(keyword, FormatValue(old), RegistryValueKind.String);
        props.SetValue(keyword + ".kind", kind == RegistryValueKind.DWord ? "dword" : "sz",
            RegistryValueKind.String);
    }

    /// <summary>
    /// The present flag is 1 only for a value read as int (REG_DWORD). Example:
    /// NetworkThrottlingIndex=10 gives MmThrottlePresent=1 and MmThrottle=10; a missing value gives
    /// MmThrottlePresent=0 and no MmThrottle.
    /// </summary>
    private static void RememberDword(RegistryKey snap, RegistryKey source, string sourceName, string snapName)
    {
        object? value = source.GetValue(sourceName);
        snap.SetValue(snapName + "Present", value is int ? 1 : 0, RegistryValueKind.DWord);
        if (value is int present)
            snap.SetValue(snapName, present, RegistryValueKind.DWord);
    }

    /// <summary>
    /// A missing or zero present flag deletes the target, with no error if it is already gone;
    /// otherwise the saved DWORD is written when it reads as an int.
    /// </summary>
    private static void RestoreDword(RegistryKey snap, RegistryKey target,
        string snapName, string presentName, string targetName)
    {
        if (snap.GetValue(presentName) is not int present || present == 0)
        {
            target.DeleteValue(targetName, false);
            return;
        }

        if (snap.GetValue(snapName) is int value)
            target.SetValue(targetName, value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Returns true only if the readback formats as "0"; otherwise read holds the actual value for
    /// the mismatch list, e.g. "*EEE=1".
    /// </summary>
    private static bool TryWriteOff(RegistryKey key, string keyword, out string read)
    {
        // Keep the registry type the driver already uses for this property; a missing value
        // is written as REG_SZ.
        RegistryValueKind kind = key.GetValue(keyword) == null ? RegistryValueKind.String
            : key.GetValueKind(keyword);
        if (kind == RegistryValueKind.DWord) key.SetValue(keyword, 0, RegistryValueKind.DWord);
        else key.SetValue(keyword, "0", RegistryValueKind.String);

        read = FormatValue(key.GetValue(keyword));
        return read == "0";
    }

    /// <summary>
    /// A keyword counts as supported if the driver key already holds the value, or if Ndi\params
    /// has a subkey of that name, compared case-insensitively.
    /// </summary>
    private static bool KeywordSupported(RegistryKey key, string keyword)
    {
        if (key.GetValue(keyword) != null) return true;
        using RegistryKey? ndi = key.OpenSubKey("Ndi\\params", false);
        if (ndi == null) return false;
        foreach (string name in ndi.GetSubKeyNames())
            if (name.Equals(keyword, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Only four-digit numeric subkey names such as "0007" are adapter slots; NumberStyles.None
    /// allows digits only, so other names are skipped. A missing class key gives an empty list.
    /// </summary>
    private static List<Nic> FindPhysicalEthernet(RegistryKey hklm)
    {
        List<Nic> nics = new List<Nic>();
        using RegistryKey? klass = hklm.OpenSubKey(ClassPath, false);
        if (klass == null) return nics;

        foreach (string slot in klass.GetSubKeyNames())
        {
            if (slot.Length != 4 || !int.TryParse(slot, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out _)) continue;
            using RegistryKey? key = klass.OpenSubKey(slot, false);
            if (key == null || !IsPhysicalEthernet(key)) continue;

            nics.Add(ReadNic(hklm, slot, key));
        }

        return nics;
    }

    /// <summary>
    /// Enumerates again on each call, so a match also requires that the adapter still passes
    /// IsPhysicalEthernet.
    /// </summary>
    private static Nic? FindByInstance(RegistryKey hklm, string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return null;
        foreach (Nic nic in FindPhysicalEthernet(hklm))
            if (string.Equals(nic.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase)) return nic;
        return null;
    }

    /// <summary>
    /// ReadInt returns -1 for a missing value, and -1 has every bit set, so a missing
    /// Characteristics value fails the virtual-bit test and rejects the adapter.
    /// </summary>
    private static bool IsPhysicalEthernet(RegistryKey key)
    {
        int flags = ReadInt(key, "Characteristics");
        if ((flags & NcfPhysical) == 0 || (flags & NcfVirtual) != 0 || (flags & NcfFilter) != 0) return false;

        int ifType = ReadInt(key, "*IfType");
        if (ifType < 0) ifType = ReadInt(key, "IfType");
        if (ifType != IfTypeEthernet) return false;

        int media = ReadInt(key, "*PhysicalMediaType");
        if (media < 0) media = ReadInt(key, "PhysicalMediaType");
        // Only a positive media type other than 14 is rejected; 0 and -1 (missing) pass.
        if (media > 0 && media != Media8023) return false;

        // A null part becomes empty in the concatenation; the lowercased text is searched for each
        // NotEthernet word, e.g. a description ending "Virtual Adapter" matches "virtual".
        string text = ((key.GetValue("DriverDesc") as string) + " " +
                       (key.GetValue("ComponentId") as string)).ToLowerInvariant();
        foreach (string bad in NotEthernet)
            if (text.Contains(bad, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// The label is the driver description, or the slot when that is empty, plus the connection
    /// name in parentheses unless the label already contains it. Example: "Ethernet Controller"
    /// with connection "Ethernet" stays unchanged because the name is contained,
    /// case-insensitively.
    /// </summary>
    private static Nic ReadNic(RegistryKey hklm, string slot, RegistryKey key)
    {
        string desc = (key.GetValue("DriverDesc") as string ?? "").Trim();
        string instance = (key.GetValue("DeviceInstanceID") as string ?? "").Trim();
        string guid = (key.GetValue("NetCfgInstanceId") as string ?? "").Trim();
        string conn = "";
        if (guid.Length > 0)
        {
            string basePath = "SYSTEM\\CurrentControlSet\\Control\\Network\\" +
                              "{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + guid + "\\Connection";
            using RegistryKey? cKey = hklm.OpenSubKey(basePath, false);
            conn = (cKey?.GetValue("Name") as string ?? "").Trim();
        }

        string label = desc.Length == 0 ? slot : desc;
        if (conn.Length > 0 && !label.Contains(conn, StringComparison.OrdinalIgnoreCase))
            label = label + " (" + conn + ")";

        return new Nic(slot, instance, label);
    }

    /// <summary>
    /// Returns -1 for a missing or unparseable value; a uint keeps its bits through the unchecked
    /// cast, and other types are parsed from their invariant text.
    /// </summary>
    private static int ReadInt(RegistryKey key, string name)
    {
        object? raw = key.GetValue(name);
        if (raw is int i) return i;
        if (raw is uint u) return unchecked((int)u);
        if (int.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? "",
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int parsed)) return parsed;
        return -1;
    }

    /// <summary>
    /// Ints are rendered as unsigned, so a DWORD 0xFFFFFFFF read as -1 shows "4294967295"; null
    /// gives "", and a multi-string gives its trimmed first element.
    /// </summary>
    private static string FormatValue(object? raw)
    {
        if (raw == null) return "";
        if (raw is int i) return ((uint)i).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (raw is uint u) return u.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (raw is string s) return s.Trim();
        if (raw is string[] arr) return arr.Length == 0 ? "" : (arr[0] ?? "").Trim();
        return (Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
    }

    /// <summary>
    /// Any exception or null output becomes an empty string, which LineValue turns into null and
    /// the callers into "?" or an empty saved token.
    /// </summary>
    private static string RunNetsh(string args)
    {
        try { return NativeShell.RunProcess("netsh.exe", args, true, 20000) ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Matches the label in English or Polish and keeps the first word, e.g. "Receive Window
    /// Auto-Tuning Level : normal" gives "normal".
    /// </summary>
    private static string? ParseAuto(string text)
    {
        string? value = LineValue(text, label => label.Contains("Auto-Tuning", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("autotuning", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("automatycznego", StringComparison.OrdinalIgnoreCase));
        return FirstToken(value);
    }

    /// <summary>
    /// Lines mentioning profile or threshold are excluded so that only the main heuristics state
    /// line matches.
    /// </summary>
    private static string? ParseHeur(string text)
    {
        string? value = LineValue(text, label =>
            (label.Contains("heuristic", StringComparison.OrdinalIgnoreCase) ||
             label.Contains("heuryst", StringComparison.OrdinalIgnoreCase)) &&
            !label.Contains("profile", StringComparison.OrdinalIgnoreCase) &&
            !label.Contains("profil", StringComparison.OrdinalIgnoreCase) &&
            !label.Contains("threshold", StringComparison.OrdinalIgnoreCase));
        return FirstToken(value);
    }

    /// <summary>
    /// Takes the first line whose text before its first colon passes match, and returns the trimmed
    /// text after that colon; lines without a colon are skipped, and no match gives null.
    /// </summary>
    private static string? LineValue(string text, Func<string, bool> match)
    {
        if (string.IsNullOrEmpty(text)) return null;
        foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            string label = line[..colon].Trim();
            if (match(label)) return line[(colon + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Lowercases the first space- or tab-separated word, e.g. "Disabled" gives "disabled"; blank
    /// input gives null.
    /// </summary>
    private static string? FirstToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string first = value.Trim().Split(' ', '\t')[0].Trim().ToLowerInvariant();
        return first.Length == 0 ? null : first;
    }

    /// <summary>
    /// Spaces are removed before the whitelist check, so "Highly Restricted" becomes
    /// "highlyrestricted"; any other value gives "".
    /// </summary>
    private static string SafeTcpToken(string? value)
    {
        string raw = (value ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        return raw == "normal" || raw == "restricted" || raw == "highlyrestricted" ||
               raw == "disabled" || raw == "experimental" ? raw : "";
    }

    /// <summary>
    /// Only "enabled" or "disabled", in any case, pass; anything else gives "", which RestoreTcp
    /// skips.
    /// </summary>
    private static string SafeHeurToken(string? value)
    {
        string raw = (value ?? "").Trim().ToLowerInvariant();
        return raw == "enabled" || raw == "disabled" ? raw : "";
    }

    /// <summary>
    /// Replaces each character that is not a letter or digit with '_', so an instance ID with
    /// backslashes becomes one subkey name, e.g. "PCI\VEN_1\3" becomes "PCI_VEN_1_3"; empty input
    /// gives "nic".
    /// </summary>
    private static string SafeId(string value)
    {
        StringBuilder sb = new StringBuilder(value.Length);
        foreach (char ch in value)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.Length == 0 ? "nic" : sb.ToString();
    }

    /// <summary>
    /// Separates entries with a single space in each builder; the debug builder receives the
    /// English line.
    /// </summary>
    private static void Append(StringBuilder pl, StringBuilder en, StringBuilder dbg, string plLine, string enLine)
    {
        if (pl.Length > 0) pl.Append(' ');
        if (en.Length > 0) en.Append(' ');
        if (dbg.Length > 0) dbg.Append(' ');
        pl.Append(plLine);
        en.Append(enLine);
        dbg.Append(enLine);
    }
}
