/*
 * Builds recommended settings profiles from a hardware analysis and quiz answers and saves them
 * through the profile store. A fixed seed table pairs each profile id and name with the process
 * names it targets. Callers can list the seed ids or ask which seeds match a process that is
 * running now. Apply builds one settings snapshot and gives each selected seed a clone of it, with
 * that seed's processes added to the windowed list. It then creates or overwrites each seed's
 * profile, copies the snapshot into the default profile, saves, and applies the snapshot live when
 * the current Application is an App.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using lanneren.Engine.Management;

namespace lanneren.Engine;

/// <summary>Seeds recommended profiles (SW Sports Reel and the wizard's games) from hardware advice and quiz answers.</summary>
public static partial class ProRecommendedProfilesBootstrap
{
    /// <summary>
    /// Processes become the profile's process names and windowed-list entries, while DetectRunning
    /// holds the names matched against running processes.
    /// </summary>
    private sealed class SeedDef
    {
        public string Id = "";
        public string Name = "";
        public string[] Processes = [];
        public string[] DetectRunning = [];
    }

    // Sports / streaming seed, then the game seeds.
    private static readonly SeedDef[] Seeds =
    [
        new()
        {
            Id = "lanneren-pro-sports-reel",
            Name = "📺 SW Sports Reel",
            Processes = ["obs64"],
            DetectRunning = ["obs64"],
        },
        // The wizard's game seeds (its game boxes' ids and labels), with the game processes the freeze catalog never freezes.
        new() { Id = "rec_cs2", Name = "CS2", Processes = ["cs2"], DetectRunning = ["cs2"] },
        new() { Id = "rec_valorant", Name = "Valorant", Processes = ["VALORANT-Win64-Shipping"], DetectRunning = ["VALORANT-Win64-Shipping"] },
        new() { Id = "rec_fortnite", Name = "Fortnite", Processes = ["FortniteClient-Win64-Shipping"], DetectRunning = ["FortniteClient-Win64-Shipping"] },
        new() { Id = "rec_lol", Name = "LoL", Processes = ["League of Legends"], DetectRunning = ["League of Legends"] },
        new() { Id = "rec_dota2", Name = "Dota 2", Processes = ["dota2"], DetectRunning = ["dota2"] },
    ];

    public static List<string> GetSeedIds()
    {
        return Seeds.Select(def => def.Id).ToList();
    }

    /// <summary>
    /// Returns the ids of seeds with any DetectRunning name equal, ignoring case, to a running
    /// process name; for example, a running process "CS2" yields "rec_cs2".
    /// </summary>
    public static List<string> DetectRunningSeedIds()
    {
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            // Reading the name of a process that has exited or can't be accessed may throw, so
            // such processes are skipped instead of aborting the scan.
            try
            {
                if (string.IsNullOrWhiteSpace(process.ProcessName))
                    continue;
                running.Add(process.ProcessName.Trim());
            }
            catch
            {
            }
        }

        return Seeds
            .Where(def => def.DetectRunning.Any(name => running.Contains(name)))
            .Select(def => def.Id)
            .ToList();
    }

    public static ProRecommendedSeedResult SeedRecommended(ProQuizAnswers? quiz = null, Action<ProSettingsSnapshot>? adjust = null) =>
        Apply(ProHardwareAdvisor.Analyze(), quiz, adjust);

    public static ProRecommendedSeedResult Apply(ProHardwareAdvice advice, ProQuizAnswers? quiz = null, Action<ProSettingsSnapshot>? adjust = null)
    {
        // A null quiz becomes default answers, and its SelectedSeedIds alone decide which seeds
        // are written.
        quiz ??= new ProQuizAnswers();
        var snapshot = ProHardwareAdvisor.BuildSnapshot(advice, quiz);
        // The adjust callback runs before any cloning, so its edits reach every seeded profile and
        // the default profile.
        adjust?.Invoke(snapshot);

        var profiles = ProSettingsProfileStore.GetAll().ToList();
        var profileNames = new List<string>();
        var created = 0;
        var updated = 0;

        // Selected ids are compared case-insensitively against the table, and ids that aren't in
        // the table are ignored.
        var selected = Seeds
            .Where(def => quiz.SelectedSeedIds.Any(id => id.Equals(def.Id, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var windowed = ProSettingsSnapshot.SplitList(ProDataVault.GetList(ProDataVault.ListKeys.ProNotFullscreenProcessList));

        foreach (var def in selected)
        {
            // Each seed gets its own clone, so setting its windowed list leaves the shared
            // snapshot untouched.
            var settings = snapshot.Clone();
            // Given a stored list ["obs64"] and seed processes ["cs2"], the result is ["obs64",
            // "cs2"]; a name repeated with different case appears once.
            settings.WindowedGameProcesses = windowed
                .Concat(def.Processes)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            settings.CustomDetect = true;

            var index = profiles.FindIndex(p => p.Id.Equals(def.Id, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                var s = new ProSettingsProfile
                {
                    Id = def.Id,
                    Name = def.Name,
                    IsDefault = false,
                    ProcessNames = def.Processes.ToList(),
                    Settings = settings,
                };
                profiles.Add(s);
                created++;
            }
            else
            {
                // A profile that already has the seed's id is overwritten: its name, process names
                // and settings are replaced rather than merged.
                var existing = profiles[index];
                existing.Name = def.Name;
                existing.IsDefault = false;
                existing.ProcessNames = def.Processes.ToList();
                existing.Settings = settings;
                profiles[index] = existing;
                updated++;
            }

            profileNames.Add(def.Name);
        }

        var seededProcesses = selected.SelectMany(def => def.Processes);
        var allWindowed = windowed.Concat(seededProcesses);
        // The default profile is the first one flagged IsDefault or whose id is "default"; if none
        // is found, it is left unchanged.
        var defaultProfile = profiles.Find(p => p.IsDefault || p.Id.Equals("default", StringComparison.OrdinalIgnoreCase));
        // The shared snapshot gets the stored list plus every selected seed's processes, so both
        // the default profile and the live app see the union.
        snapshot.WindowedGameProcesses = allWindowed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (defaultProfile is not null)
            defaultProfile.Settings = snapshot.Clone();

        ProSettingsProfileStore.SaveAll(profiles);

        // When the current Application isn't an App, profiles are still saved but nothing is
        // applied live.
        var app = Application.Current as App;
        if (app != null)
        {
            ProSettingsProfileStore.SetActiveEditProfileId(ProSettingsProfileStore.DefaultId);
            snapshot.ApplyToApp(app, true);
        }

        return new ProRecommendedSeedResult
        {
            Created = created,
            Updated = updated,
            FreezeCount = snapshot.SuspendProcesses.Count,
            Advice = advice,
            ProfileNames = profileNames,
        };
    }
}
