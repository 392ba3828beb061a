/*
 * Finds and installs driver updates through the Windows Update Agent COM objects, and gives users
 * readable vendor names and error messages. Search asks for uninstalled drivers online and falls
 * back to the agent's local cache when the online query throws or returns nothing. It flattens
 * each COM update into a WuDriver and keeps the live object in a shared dictionary keyed by update
 * ID. Install looks the ID up in that dictionary, so Search must run first in the same process,
 * and each new Search discards the IDs of the previous one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using lanneren.Core;

namespace lanneren.Services.Hardware;

// Sterowniki aktualizowane przez Windows Update — klient wbudowany w system (COM, bez pobierania programów, bez chmury spoza oficjalnego WU)
internal static class DriverUpdates
{
    /// <summary>
    /// Live COM update objects from the latest Search, matched case-insensitively by update ID;
    /// Install can act only on IDs present here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, dynamic> Found = new(StringComparer.OrdinalIgnoreCase);

    // znane identyfikatory dostawców PCI
    private static readonly Dictionary<string, string> PciVendors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1022"] = "AMD (chipset, PSP, USB)", ["1002"] = "AMD Radeon (GPU)",
        ["10DE"] = "NVIDIA", ["8086"] = "Intel (chipset, ME, LAN)", ["8087"] = "Intel (Bluetooth, Wi-Fi)",
        ["10EC"] = "Realtek (LAN, audio, card reader)", ["0BDA"] = "Realtek",
        ["14E4"] = "Broadcom", ["168C"] = "Qualcomm Atheros", ["17CB"] = "Qualcomm", ["1969"] = "Qualcomm Atheros (Ethernet)",
        ["1B21"] = "ASMedia (USB, SATA)", ["1D6A"] = "Aquantia / Marvell (10G Ethernet)",
        ["144D"] = "Samsung (NVMe)", ["15B7"] = "SanDisk / WD (NVMe)", ["1987"] = "Phison (NVMe)", ["1CC1"] = "ADATA (NVMe)", ["1E0F"] = "KIOXIA (NVMe)", ["2646"] = "Kingston (NVMe)",
        ["14C3"] = "MediaTek (Wi-Fi)", ["0B05"] = "ASUS", ["1462"] = "MSI", ["1458"] = "Gigabyte", ["1849"] = "ASRock", ["046D"] = "Logitech", ["1532"] = "Razer", ["1B1C"] = "Corsair", ["045E"] = "Microsoft",
    };

    /// <summary>
    /// VendorHint returns the first prefix that matches, so order matters: "AMDI" sits before
    /// "AMD", so a code like AMDI0030 gets the GPIO/PSP label rather than the generic chipset one.
    /// </summary>
    private static readonly (string Prefix, string Vendor)[] AcpiPrefixes =
    {
        ("AMDI", "AMD (GPIO, PSP, chipset)"), ("AMD", "AMD (chipset)"), ("INT", "Intel (chipset)"),
        ("ATK", "ASUS (ATK hotkeys)"), ("ASUS", "ASUS"), ("MSFT", "Microsoft"), ("PNP", "ACPI (motherboard)"),
        ("ACPI", "ACPI (motherboard)"), ("NVDA", "NVIDIA"), ("SYNA", "Synaptics (touchpad)"), ("ELAN", "ELAN (touchpad)"),
    };

    /// <summary>
    /// Text fields that come back null from COM are stored as empty strings, Date stays null and
    /// SizeBytes stays 0 when the agent cannot supply them.
    /// </summary>
    internal sealed record WuDriver(
        string UpdateId, string Title, string HardwareId, string Model, string Provider, string DriverClass,
        DateTime? Date, long SizeBytes);

    /// <summary>
    /// Every failure result carries RebootRequired false, even when the installer reported a
    /// reboot.
    /// </summary>
    internal readonly record struct InstallResult(bool Ok, bool RebootRequired, string Message);

    // wyszukiwanie: online; gdy się nie uda lub nic nie zwróci, bierzemy to, co zwraca lokalna pamięć WU (cache z ostatniego skanu systemu WU)
    public static List<WuDriver> Search()
    {
        var results = new List<WuDriver>();
        // Cleared before the query, so IDs from an earlier search stop being installable even if
        // this search then throws.
        Found.Clear();
        // Throws InvalidOperationException when the agent is not registered; nothing here catches
        // it, so it reaches the caller.
        dynamic session = CreateSession();
        dynamic searcher = session.CreateUpdateSearcher();
        int count;
        dynamic found;
        try
        {
            searcher.Online = true;
            // The criteria limit results to updates of driver type that are not yet installed.
            found = searcher.Search("IsInstalled=0 and Type='Driver'").Updates;
            count = (int)found.Count;
        }
        catch (Exception ex)
        {
            // The online failure is logged as an error, and the zero count below forces the
            // offline attempt.
            PcInfoLog.Add("drivers", "Windows Update online: " + ex.Message + ". Sprawdzam lokalną pamięć Windows Update.", true);
            count = 0; found = null;
        }
        // Also taken when the online search succeeds but finds nothing; errors from the offline
        // search are not caught and propagate to the caller.
        if (count == 0)
        {
            searcher.Online = false;
            found = searcher.Search("IsInstalled=0 and Type='Driver'").Updates;
            count = (int)found.Count;
            if (count > 0) PcInfoLog.Add("drivers", "Windows Update: wyniki z lokalnej pamięci WU (ostatni skan systemu): " + count + ".");
        }
        for (int i = 0; i < count; i++)
        {
            try
            {
                // Each result is read inside its own try, so one unreadable entry is logged and
                // skipped while the rest are still listed.
                dynamic u = found.Item(i);
                string id = (string)u.Identity.UpdateID;
                DateTime? date = null;
                // Missing or non-date values leave the driver date null, and an unreadable
                // download size leaves it at 0.
                try { date = (DateTime)u.DriverVerDate; } catch { }
                long size = 0; try { size = Convert.ToInt64(u.MaxDownloadSize); } catch { }
                results.Add(new WuDriver(id, (string?)u.Title ?? "", (string?)u.DriverHardwareID ?? "",
                    (string?)u.DriverModel ?? "", (string?)u.DriverProvider ?? "", (string?)u.DriverClass ?? "", date, size));
                Found[id] = u;
            }
            catch (Exception ex) { PcInfoLog.Add("drivers", "Windows Update: pominięto wynik " + i + ": " + ex.Message, true); }
        }
        return results;
    }

    // instalacja dokładnie tego, co zwróciło Search (ten sam obiekt update'u)
    public static InstallResult Install(string updateId)
    {
        // A stale or unknown ID fails at once with a localized prompt to search again, before any
        // COM object is created.
        if (!Found.TryGetValue(updateId, out var u))
            return new InstallResult(false, false, LangExtension.Get("pc_wu_err_stale", "Search again"));
        dynamic session = CreateSession();
        // Passing true makes the lookup throw when the collection class is not registered, instead
        // of returning null.
        dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true)!)!;
        // Any error while accepting the EULA is ignored, and the download is attempted anyway.
        try { if (!(bool)u.EulaAccepted) u.AcceptEula(); } catch { }
        coll.Add(u);
        dynamic downloader = session.CreateUpdateDownloader();
        downloader.Updates = coll;
        dynamic dlResult = downloader.Download();
        int resultCode = (int)dlResult.ResultCode;
        CrashProbe.Line("WU download " + updateId + " result=" + resultCode);
        // Only 2 and 3 count as success; for example code 4 yields "Download failed (failed)"
        // through ResultText.
        if (resultCode is not 2 and not 3) // 2 = OK, 3 = OK z uwagami
            return new InstallResult(false, false, string.Format(LangExtension.Get("pc_wu_err_download", "Download failed ({0})"), ResultText(resultCode)));
        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = coll;
        dynamic instResult = installer.Install();
        resultCode = (int)instResult.ResultCode;
        // Read before the result check, but it only reaches the caller when installation
        // succeeded.
        bool reboot = (bool)instResult.RebootRequired;
        CrashProbe.Line("WU install " + updateId + " result=" + resultCode + " reboot=" + reboot);
        if (resultCode is not 2 and not 3)
            return new InstallResult(false, false, string.Format(LangExtension.Get("pc_wu_err_install", "Install failed ({0})"), ResultText(resultCode)));
        return new InstallResult(true, reboot, LangExtension.Get(reboot ? "pc_wu_installed_reboot" : "pc_wu_installed", "Installed"));
    }

    private static dynamic CreateSession()
    {
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", false)
            ?? throw new InvalidOperationException(LangExtension.Get("pc_wu_err_missing", "Windows Update Agent missing")))!;
        // Identifies this program to the Windows Update Agent for the operations run in this
        // session.
        session.ClientApplicationID = "LanneRen";
        return session;
    }

    /// <summary>
    /// Codes outside 0–5 are shown as their plain number, for example 7 becomes "7".
    /// </summary>
    private static string ResultText(int code) => code switch
    {
        0 => "not started", 1 => "in progress", 2 => "OK", 3 => "OK with errors", 4 => "failed", 5 => "aborted", _ => code.ToString(),
    };

    // przyczyna niepowodzenia WU — komunikat zrozumiały dla użytkownika zamiast surowego wyjątku
    public static string FriendlyError(Exception ex)
    {
        // The HRESULT comes from the exception when it is a COMException, else from its inner
        // COMException, else from the exception's own HResult.
        int hr = (ex as COMException)?.HResult ?? ((ex.InnerException as COMException)?.HResult ?? ex.HResult);
        // The cast to uint lets the hex literals, which exceed int.MaxValue, compare directly.
        string key = (uint)hr switch
        {
            0x80070422 or 0x8024002E => "pc_wu_err_disabled",                                        // usługa WU wyłączona / niedostępna
            0x80072EE7 or 0x80072EFD or 0x8024401B or 0x80244022 or 0x8024402C => "pc_wu_err_network", // problem z połączeniem
            0x80240440 or 0x80240438 or 0x8024500C => "pc_wu_err_policy",                             // zasady sieci firmowej (WSUS)
            0x80070005 => "pc_wu_err_denied",                                                         // odmowa dostępu
            0x8024001E or 0x80240016 => "pc_wu_err_busy",                                             // inna operacja WU w toku
            _ => "",
        };
        // Known codes use their localized text with ex.Message as fallback; any other code wraps
        // ex.Message in the pc_wu_err_other format.
        string msg = key.Length > 0 ? LangExtension.Get(key, ex.Message) : string.Format(LangExtension.Get("pc_wu_err_other", "{0}"), ex.Message);
        // The code is appended as eight uppercase hex digits, e.g. access denied ends with two
        // spaces and "(0x80070005)".
        return msg + "  (0x" + ((uint)hr).ToString("X8") + ")";
    }

    public static List<WuDriver> ForDevice(IEnumerable<WuDriver> all, IEnumerable<string> hardwareIds)
    {
        // Empty IDs are dropped and matching is whole-string and case-insensitive, so an update
        // with an empty or partial hardware ID never matches.
        var ids = new HashSet<string>(hardwareIds.Where(h => h.Length > 0), StringComparer.OrdinalIgnoreCase);
        return all.Where(w => w.HardwareId.Length > 0 && ids.Contains(w.HardwareId)).ToList();
    }

    // producent urządzenia po identyfikatorze sprzętowym — żeby użytkownik widział, czego szukać
    public static string VendorHint(string hardwareId)
    {
        if (string.IsNullOrWhiteSpace(hardwareId)) return "";
        // Takes the four hex digits after VEN_ or VID_ anywhere in the ID, e.g.
        // PCI\VEN_10DE&DEV_... gives 10DE and so NVIDIA; unknown codes return the localized
        // unknown label plus the code in uppercase.
        var pci = Regex.Match(hardwareId, @"(?:VEN|VID)_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        if (pci.Success)
            return PciVendors.TryGetValue(pci.Groups[1].Value, out var vendor) ? vendor : LangExtension.Get("pc_vendor_unknown", "") + " " + pci.Groups[1].Value.ToUpperInvariant();
        // Tried only when no PCI or USB vendor code matched; the captured letters stop at the
        // first digit or other non-letter.
        var acpi = Regex.Match(hardwareId, @"^ACPI\\([A-Z]+)", RegexOptions.IgnoreCase); // litery kodu producenta po ACPI\
        if (acpi.Success)
        {
            var code = acpi.Groups[1].Value;
            foreach (var (prefix, vendor) in AcpiPrefixes)
                if (code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return vendor;
        }
        // Empty when neither pattern matched or no ACPI prefix fits.
        return "";
    }
}
