/*
 * Persists the BIOS assistant's declared values, settings, rule data and per-session logs as
 * indented JSON under one data folder, with one file per session named by its id. Every read,
 * write and delete takes the same lock. Reads return null on a missing or unreadable file, so the
 * load methods fall back to fresh defaults. Writes go to a temporary file that then replaces the
 * target, keeping a .bak of the previous copy. ActiveSession returns the newest non-demo active
 * session, but closes it as aborted when its plan version is below 2.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace lanneren.Services.BiosTune;

/// <summary>A value declared by the user from a listed source.</summary>
internal sealed class BiosTuneDeclared
{
    public string Value { get; set; } = "";
    public string Via { get; set; } = "form";
    public DateTime Utc { get; set; } = DateTime.UtcNow;
}

/// <summary>Consent and per-install preferences.</summary>
internal sealed class BiosTuneSettings
{
    public bool LongTests { get; set; }
    public bool TryFclk { get; set; }
    public bool PhotoAi { get; set; } = true;
    public bool QuickBench { get; set; } = true;
    public string Path { get; set; } = "balanced";
    public bool LogUpload { get; set; }
    public DateTime? LogUploadConsentUtc { get; set; }
}

/// <summary>Per-step measurement window average.</summary>
internal sealed class BiosTuneMeasure
{
    public int Samples { get; set; }
    public double? CpuWAvg { get; set; }
    public double? CpuWMax { get; set; }
    public double? CpuTAvg { get; set; }
    public double? CpuTMax { get; set; }
    public double? ClockAvg { get; set; }
    public double? ClockMax { get; set; }
    public double? DimmAvg { get; set; }
    public double? DimmMax { get; set; }
    public int DimmCount { get; set; }
    public double? Vsoc { get; set; }
    public int? Whea { get; set; }
}

/// <summary>A single applied option change.</summary>
internal sealed class BiosTuneLogChange
{
    public string Short { get; set; } = "";   // option alias/short label
    public string Option { get; set; } = "";  // exact BIOS option name
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

/// <summary>Single step result in the session log.</summary>
internal sealed class BiosTuneStepLog
{
    public int Number { get; set; }
    public int Sub { get; set; }
    public string Title { get; set; } = "";
    public string Result { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public List<BiosTuneLogChange>? Changes { get; set; }
    public string MicroTitle { get; set; } = "";
    public string UserNote { get; set; } = "";
    public double? TestMinutes { get; set; }
    public long? TestErrors { get; set; }
    public BiosTuneMeasure? Measure { get; set; }
    public Dictionary<string, string>? Read { get; set; }
}

internal sealed class BiosTuneSessionData
{
    /// <summary>
    /// The first 12 hex characters of a hyphen-free GUID. The id is also the session's file name,
    /// so repeated SaveSession calls overwrite the same file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedUtc { get; set; }
    /// <summary>Flow state: active | finished | aborted.</summary>
    public string Status { get; set; } = "active";
    /// <summary>Last screen: gate | hub | step.</summary>
    public string Screen { get; set; } = "gate";
    public int Step { get; set; } = 1;
    public bool Demo { get; set; }
    /// <summary>1 = old plan (no longer valid - the wizard starts a new session).</summary>
    public int PlanVersion { get; set; } = 1;
    public int Attempt { get; set; } = 1;
    public string Cpu { get; set; } = "";
    public string Board { get; set; } = "";
    public string Ram { get; set; } = "";
    public List<BiosTuneStepLog> Log { get; set; } = new();

    public string? RulesVersion { get; set; }
    public List<BiosTuneMicroStep>? Frozen { get; set; }
    public int FrozenStep { get; set; }
    public int Sub { get; set; }
    public bool BaselineDone { get; set; }
    public DateTime? TestStartedUtc { get; set; }
    public DateTime? PhoneUntilUtc { get; set; }
    public int PhoneEventId { get; set; }
}

/// <summary>
/// Local persistence of the BIOS assistant.
/// </summary>
internal static class BiosTuneStore
{
    /// <summary>
    /// Serializes all file access in this class within the process, so a read never sees a
    /// half-finished replace.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Folder => Path.Combine(lanneren.Core.AppPaths.Data, "bios-config");
    private static string DeclaredFile => Path.Combine(Folder, "declared.json");
    private static string SettingsFile => Path.Combine(Folder, "settings.json");
    private static string SessionsFolder => Path.Combine(Folder, "sessions");
    private static string RulesFile => Path.Combine(Folder, "rules.json");

    public static BiosTune.BiosTuneRuleData? LoadRules() => Read<BiosTune.BiosTuneRuleData>(RulesFile);
    public static void SaveRules(BiosTune.BiosTuneRuleData rules) => Write(RulesFile, rules);

    public static Dictionary<string, BiosTuneDeclared> LoadDeclared() =>
        Read<Dictionary<string, BiosTuneDeclared>>(DeclaredFile) ?? new();
    public static void SaveDeclared(Dictionary<string, BiosTuneDeclared> values) => Write(DeclaredFile, values);

    public static BiosTuneSettings LoadSettings() => Read<BiosTuneSettings>(SettingsFile) ?? new();
    public static void SaveSettings(BiosTuneSettings settings) => Write(SettingsFile, settings);

    /// <summary>Sets or clears the upload preference together with its consent timestamp.</summary>
    public static void SetLogUpload(bool on)
    {
        var s = LoadSettings();
        // Returning early on an unchanged value keeps the original consent time instead of
        // refreshing it on a repeated call.
        if (s.LogUpload == on) return;
        s.LogUpload = on;
        // Turning the upload on stamps the consent time, and turning it off clears it, so the
        // timestamp exists only while consent is on.
        s.LogUploadConsentUtc = on ? DateTime.UtcNow : (DateTime?)null;
        SaveSettings(s);
    }

    public static void SaveSession(BiosTuneSessionData session) =>
        Write(Path.Combine(SessionsFolder, session.Id + ".json"), session);

    public static List<BiosTuneSessionData> LoadSessions()
    {
        var list = new List<BiosTuneSessionData>();
        try
        {
            // With no sessions folder yet, the result is an empty list.
            if (!Directory.Exists(SessionsFolder)) return list;
            foreach (var f in Directory.GetFiles(SessionsFolder, "*.json"))
            {
                // Read returns null for corrupt or unreadable files, so they are skipped rather
                // than failing the whole load.
                var s = Read<BiosTuneSessionData>(f);
                if (s != null) list.Add(s);
            }
        }
        catch (Exception) { }
        // Newest StartedUtc comes first, which is what lets ActiveSession take the first match as
        // the most recent. If enumeration throws, the sessions collected so far are still
        // returned.
        return list.OrderByDescending(s => s.StartedUtc).ToList();
    }

    /// <summary>Newest non-demo session with active flow; sessions from older versions
    /// are closed as outdated.</summary>
    public static BiosTuneSessionData? ActiveSession()
    {
        var active = LoadSessions().FirstOrDefault(x => !x.Demo && x.Status == "active");
        // Only the newest active session is checked. For example, one saved with PlanVersion 1
        // gets status aborted, a finish time and an aborted log entry at its current step. It is
        // then saved and null is returned, so older active sessions behind it are not considered.
        if (active != null && active.PlanVersion < 2)
        {
            active.Status = "aborted";
            active.FinishedUtc = DateTime.UtcNow;
            active.Log.Add(new BiosTuneStepLog { Number = active.Step, Result = "aborted", Detail = lanneren.Core.LangExtension.Get("bt_g_old_plan", "Nowa wersja konfiguratora (zmieniona kolejność etapów). Zacznij nową sesję.") });
            SaveSession(active);
            return null;
        }
        return active;
    }

    /// <summary>Deletes local configurator data (declarations, sessions).</summary>
    public static void DeleteLocalData()
    {
        lock (Gate)
        {
            try
            {
                // Settings and rules files are not touched here, so consent and preferences
                // survive a data deletion.
                if (File.Exists(DeclaredFile)) File.Delete(DeclaredFile);
                if (Directory.Exists(SessionsFolder)) Directory.Delete(SessionsFolder, true);
            }
            catch (Exception) { }
        }
    }

    private static T? Read<T>(string file) where T : class
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(file)) return null;
                // Any exception, including malformed JSON or a type mismatch, also yields null, so
                // callers cannot tell a missing file from a broken one.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json);
            }
            catch (Exception) { return null; }
        }
    }

    private static void Write<T>(string file, T value)
    {
        lock (Gate)
        {
            try
            {
                // Creates the folder, including the sessions subfolder, on the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Serializing into a side file first means a failure while serializing or writing
                // leaves the existing file unchanged.
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
                // Keep the previous copy as .bak before replacing.
                if (File.Exists(file))
                    File.Replace(tmp, file, file + ".bak", ignoreMetadataErrors: true);
                else
                    File.Move(tmp, file);
            }
            catch (Exception) { }
        }
    }
}
