using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace lanneren.Services.Config;

/// <summary>
/// The client's answers to the configurator: how they play, what the run may touch (scope and the
/// per-test switches) and how long it measures. Saved as answers.json by Configurator.
/// </summary>
public sealed class ConfigAnswers
{
    /// <summary>Every test the seek can run, in AdvItems order.</summary>
    public static readonly string[] AllTests = { "plan", "svc", "gamemode", "prio", "timer", "cores", "focus", "shell", "cpumin", "standby" };
    /// <summary>Tests that need PRO (run only with PRO access).</summary>
    public static readonly string[] ProTests = { "prio", "timer", "cores", "focus", "shell", "cpumin", "standby" };
    /// <summary>The "recommended" scope: everything but the explorer and standby-list tests.</summary>
    private static readonly string[] RecTests = { "plan", "svc", "gamemode", "prio", "timer", "cores", "focus", "cpumin" };
    /// <summary>Run lengths (cfg_len_&lt;key&gt;); index 2 is the default, 3 and up measure precisely, 4 also runs the second arena in full.</summary>
    public static readonly string[] Lengths = { "quick", "short", "normal", "precise", "full" };

    public string GameKind { get; set; } = "esport";     // esport | aaa | mixed
    public bool Stream { get; set; }
    public bool Discord { get; set; }
    public string Priority { get; set; } = "balanced";   // fps | smooth | balanced
    public bool OnAc { get; set; } = true;
    public bool SuggestBackground { get; set; } = true;
    public bool Precise { get; set; }
    public int Length { get; set; } = 2;
    public int GfxLevel { get; set; }                      // 0 = auto, 1..3
    /// <summary>Older answers' second-arena choice; LoadAnswers turns it into Length.</summary>
    public string Second { get; set; } = "";
    public string EsportArena { get; set; } = "arena";    // arena | arena2
    public string Scope { get; set; } = "rec";            // rec | full | pick
    public List<string> Tests { get; set; } = new();
    public bool RestorePoint { get; set; } = true;
    /// <summary>Per-test switches (Settings > Advanced); a test switched off is never run.</summary>
    public Dictionary<string, bool> Allow { get; set; } = new();
    [JsonIgnore] public bool FreeUser { get; set; }

    /// <summary>The full test: every test runs.</summary>
    [JsonIgnore]
    public bool FullTest
    {
        get => Scope == "full";
        set { if (value) Scope = "full"; else if (Scope == "full") Scope = "pick"; }
    }

    /// <summary>Arena loops per measured step: 1 for the short lengths, 2 normal, 3 precise.</summary>
    [JsonIgnore] public int Loops => Length <= 1 ? 1 : Length == 2 ? 2 : 3;

    /// <summary>The second arena: skipped on the quickest length, checked normally, measured in full on the longest.</summary>
    [JsonIgnore] public string SecondMode => Length <= 0 ? "skip" : Length >= 4 ? "full" : "check";

    /// <summary>Whether this run includes the test: the scope picks it and its switch is not off.</summary>
    public bool Wants(string test)
    {
        if (Allow.TryGetValue(test, out var on) && !on) return false;
        return Scope switch
        {
            "full" => AllTests.Contains(test),
            "pick" => Tests.Contains(test),
            _ => RecTests.Contains(test),
        };
    }

    /// <summary>Toggles one test, turning the scope into a hand-picked list that starts from what is wanted now.</summary>
    public void ApplyScope(string test)
    {
        if (Scope != "pick")
        {
            Tests = AllTests.Where(Wants).ToList();
            Scope = "pick";
        }
        if (!Tests.Remove(test)) Tests.Add(test);
    }
}
