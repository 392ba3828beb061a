/*
 * Compares the pro tweaks that are switched on against the hardware advice from HwOptionAdvisor
 * and collects the conflicts into a report. The report carries a fingerprint built from the sorted
 * item keys. ShouldShow evaluates again and hides the notice when that fingerprint equals the one
 * last dismissed, which is held in a static field shared by all callers for the life of the
 * process. ApplyRecommendedFixes turns flagged settings off or lowers them, saves them, records
 * from/to log lines and refreshes the active edit profile. The Changed event fires after
 * dismissals, fixes, hide toggles and explicit notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using lanneren.Core;

namespace lanneren.Engine
{
    /// <summary>
    /// One setting that is on although the advice says it should be off for this hardware; Key
    /// names the kind of mismatch and feeds the fingerprint.
    /// </summary>
    public sealed class ProHwMismatchItem
    {
        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public string Reason { get; init; } = "";
        public bool CurrentOn { get; init; }
    }

    /// <summary>
    /// Items keep the order in which Evaluate runs its checks, so PrimaryReason is the reason from
    /// the first check that fired; Fingerprint is empty when there are no items.
    /// </summary>
    public sealed class ProHwMismatchReport
    {
        public IReadOnlyList<ProHwMismatchItem> Items { get; init; } = Array.Empty<ProHwMismatchItem>();
        public string Fingerprint { get; init; } = "";
        public string SummaryNames { get; init; } = "";
        public string PrimaryReason { get; init; } = "";
    }

    /// <summary>
    /// One applied change, recorded as the shown before and after values plus the reason for it.
    /// </summary>
    public sealed class ProHwFixLogLine
    {
        public string Title { get; init; } = "";
        public string From { get; init; } = "";
        public string To { get; init; } = "";
        public string Why { get; init; } = "";
    }

    public static class ProHwMismatchService
    {
        /// <summary>
        /// Mismatch item keys; BuildFingerprint sorts and joins them, so a dismissal is tied to the
        /// exact set of keys present.
        /// </summary>
        public static string KeyAffinity = "\x0061\x0066\x0066\x0069\x006E\x0069\x0074\x0079";
        public static string KeyKernel = "\x006B\x0065\x0072\x006E\x0065\x006C";
        public static string KeyMmcss = "\x006D\x006D\x0063\x0073\x0073";
        public static string KeyExplorer = "\x0065\x0078\x0070\x006C\x006F\x0072\x0065\x0072";
        public static string KeyRam = "\x0072\x0061\x006D";
        public static string KeyPriorityHigh = "\x0070\x0072\x0069\x006F\x0072\x0069\x0074\x0079\x005F\x0068\x0069\x0067\x0068";
        /// <summary>
        /// Fingerprint of the last dismissed notice; null or empty means nothing is dismissed, and
        /// it is not saved, so it lasts only for the process.
        /// </summary>
        private static string? _dismissedFingerprint;

        /// <summary>
        /// Raised so subscribers can call ShouldShow again and refresh the notice.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// An item is added only when the app flag is on and the advisor rules that option out; a
        /// null app yields an empty report.
        /// </summary>
        public static ProHwMismatchReport Evaluate(App? app)
        {
            if (app is null) return new ProHwMismatchReport();

            // Advice is fetched again on every call, so each report reflects what HwOptionAdvisor
            // returns at that moment.
            var advice = HwOptionAdvisor.Evaluate();
            var items = new List<ProHwMismatchItem>();

            if (app.AfinityProOnOff && !advice.Affinity)
                items.Add(new ProHwMismatchItem
                {
                    Key = KeyAffinity,
                    Title = LangExtension.Get("affinity_pro_name", "CPU core control"),
                    Reason = advice.AffinityOffReason,
                    CurrentOn = true,
                });

            if (app.KernelTimer_High_Freq_onoff && !advice.Kernel)
                items.Add(new ProHwMismatchItem
                {
                    Key = KeyKernel,
                    Title = LangExtension.Get("kernel_timer_high_freq", "High-precision timer"),
                    Reason = advice.KernelOffReason,
                    CurrentOn = true,
                });

            if (app.MmcssGames_pro_onoff && !advice.Mmcss)
                items.Add(new ProHwMismatchItem
                {
                    Key = KeyMmcss,
                    Title = LangExtension.Get("pro_mmcss_games", "MMCSS Games profile"),
                    Reason = advice.MmcssOffReason,
                    CurrentOn = true,
                });

            if (app.explorer_exe && !advice.Explorer)
                items.Add(new ProHwMismatchItem
                {
                    Key = KeyExplorer,
                    Title = LangExtension.Get("TurnOfUserInterface", "Close Explorer"),
                    Reason = advice.ExplorerOffReason,
                    CurrentOn = true,
                });

            if (app.Ram_ussage_background_pro && !advice.RamClean)
                items.Add(new ProHwMismatchItem
                {
                    Key = KeyRam,
                    Title = LangExtension.Get("ram_background_pro", "Background RAM clean"),
                    Reason = advice.RamCleanOffReason,
                    CurrentOn = true,
                });

            // Priority follows a separate rule: High is flagged only when ProHardwareAdvisor says
            // the thread count is too low for the kernel timer. A null level counts as AboveNormal
            // here, so an unset level never adds this item; flag on, level "high" in any case and
            // too few threads adds it.
            bool lowTimerMismatch = !ProHardwareAdvisor.HasEnoughThreadsForKernelTimer(advice.Hardware.Threads);
            string gamePri = app.GamePriority_pro_level ?? "AboveNormal";
            if (app.GamePriority_pro_onoff && lowTimerMismatch && gamePri.Equals("High", StringComparison.OrdinalIgnoreCase))
                items.Add(new ProHwMismatchItem
                {
                    Key = KeyPriorityHigh,
                    Title = LangExtension.Get("pro_game_priority", "Game process priority"),
                    Reason = LangExtension.Get("pro_hw_mismatch_priority_high_reason",
                        "High game priority on a weak CPU can starve keyboard and mouse input. AboveNormal is safer."),
                    CurrentOn = true,
                });

            // SummaryNames joins titles with ", ", so two items titled A and B give "A, B".
            var fp = BuildFingerprint(items);
            return new ProHwMismatchReport
            {
                Items = items,
                Fingerprint = fp,
                SummaryNames = string.Join(", ", items.Select(i => i.Title)),
                PrimaryReason = items.Count > 0 ? items[0].Reason : "",
            };
        }

        public static bool ShouldShow(App? app)
        {
            // A hidden-notice setting returns early without evaluating; a null app also ends up
            // false because its report is empty.
            if (app?.HideHwMismatchNotices == true) return false;
            var report = Evaluate(app);
            if (report.Items.Count == 0) return false;
            // With no dismissal, any mismatch shows; otherwise the notice returns only when the
            // key set differs, so gaining a new mismatch brings it back while the same set stays
            // hidden.
            if (string.IsNullOrEmpty(_dismissedFingerprint)) return true;
            return !string.Equals(_dismissedFingerprint, report.Fingerprint, StringComparison.Ordinal);
        }

        public static void DismissCurrent(App? app)
        {
            var report = Evaluate(app);
            // When nothing is mismatched, the dismissal is cleared rather than storing an empty
            // fingerprint.
            _dismissedFingerprint = report.Items.Count > 0 ? report.Fingerprint : null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Evaluates again instead of taking a report, so only current mismatches are acted on;
        /// each case checks its flag again, and an item already off produces no log line.
        /// </summary>
        public static IReadOnlyList<ProHwFixLogLine> ApplyRecommendedFixes(App? app)
        {
            if (app is null) return Array.Empty<ProHwFixLogLine>();

            var report = Evaluate(app);
            var lines = new List<ProHwFixLogLine>();
            string On = LangExtension.Get("pro_hw_mismatch_on", "ON");
            string Off = LangExtension.Get("pro_hw_mismatch_off", "OFF");

            foreach (var item in report.Items)
            {
                switch (item.Key)
                {
                    case "affinity":
                        if (!app.AfinityProOnOff) break;
                        app.AfinityProOnOff = false;
                        // Both the in-memory flag and the persisted setting are updated, the
                        // latter by setting name.
                        app.SettingUse("Afinity_pro", false);
                        lines.Add(Log(item.Title, On, Off, item.Reason));
                        break;
                    case "kernel":
                        if (!app.KernelTimer_High_Freq_onoff) break;
                        app.KernelTimer_High_Freq_onoff = false;
                        app.SettingUse("KernelTimer_High_Freq", false);
                        // The running timer is also told to drop high precision; any exception is
                        // swallowed so the remaining items are still processed.
                        try { app._timerService.DisableHighPrecision(); } catch { }
                        lines.Add(Log(item.Title, On, Off, item.Reason));
                        break;
                    case "mmcss":
                        if (!app.MmcssGames_pro_onoff) break;
                        app.MmcssGames_pro_onoff = false;
                        app.SettingUse("MmcssGames_pro", false);
                        lines.Add(Log(item.Title, On, Off, item.Reason));
                        break;
                    case "explorer":
                        if (!app.explorer_exe) break;
                        app.explorer_exe = false;
                        // The explorer fix also clears the explorer mask option, and both values
                        // are persisted.
                        app.optimize_pro_explorer_mask = false;
                        app.SettingUse("explorer_exe", false);
                        app.SettingUse("optimize_pro_explorer_mask", false);
                        lines.Add(Log(item.Title, On, Off, item.Reason));
                        break;
                    case "ram":
                        if (!app.Ram_ussage_background_pro) break;
                        app.Ram_ussage_background_pro = false;
                        app.SettingUse("ram_ussage_background", false);
                        lines.Add(Log(item.Title, On, Off, item.Reason));
                        break;
                    case "priority_high":
                        // Here a null level counts as High, so it is set to AboveNormal and saved
                        // as a string setting.
                        string gamePri = app.GamePriority_pro_level ?? "High";
                        if (!gamePri.Equals("High", StringComparison.OrdinalIgnoreCase)) break;
                        app.GamePriority_pro_level = "AboveNormal";
                        app.SettingStringSave("GamePriority_pro_level", "AboveNormal");
                        // Priority is lowered rather than switched off, so the log shows the level
                        // change instead of the ON/OFF labels.
                        lines.Add(Log(item.Title, "High", "AboveNormal", item.Reason));
                        break;
                }
            }

            try
            {
                // The active edit profile gets a fresh snapshot of the app settings and is saved,
                // and a default profile is also synced from the app; any failure is ignored so the
                // fix log is still returned.
                var edit = Management.ProSettingsProfileStore.FindById(
                    Management.ProSettingsProfileStore.GetActiveEditProfileId());
                if (edit is not null)
                {
                    edit.Settings = Management.ProSettingsSnapshot.CaptureFromApp(app);
                    Management.ProSettingsProfileStore.Upsert(edit);
                    if (edit.IsDefault)
                        Management.ProSettingsProfileStore.SyncDefaultFromApp(app);
                }
            }
            catch { }

            // Clearing the dismissal lets the notice reappear if mismatches remain; the settings
            // UI and event listeners are then told to refresh.
            _dismissedFingerprint = null;
            app.NotifyProSettingsUiChanged();
            Changed?.Invoke();

            return lines;
        }

        public static void NotifyFlagsChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Stores the hide choice both in memory and in settings; while it is true, ShouldShow
        /// returns false.
        /// </summary>
        public static void SetNoticesHidden(App app, bool hidden)
        {
            app.HideHwMismatchNotices = hidden;
            app.SettingUse("HideHwMismatchNotices", hidden);
            Changed?.Invoke();
        }

        /// <summary>
        /// Writes one line per entry as "- Title: From -&gt; To - Why", dropping the reason part
        /// when it is blank; a null or empty list gives the localized "Nothing to change." text.
        /// </summary>
        public static string FormatFixLog(IReadOnlyList<ProHwFixLogLine> lines)
        {
            if (lines is null || lines.Count == 0)
                return LangExtension.Get("pro_hw_mismatch_fix_none", "Nothing to change.");

            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                sb.Append("- ");
                sb.Append(line.Title);
                sb.Append(": ");
                sb.Append(line.From);
                sb.Append(" -> ");
                sb.Append(line.To);
                if (!string.IsNullOrWhiteSpace(line.Why))
                {
                    sb.Append(" - ");
                    sb.Append(line.Why);
                }
                sb.AppendLine();
            }
            // TrimEnd removes the newline left after the last entry.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// A null reason becomes empty, so FormatFixLog's blank check leaves it out.
        /// </summary>
        private static ProHwFixLogLine Log(string title, string from, string to, string why) => new()
        {
            Title = title,
            From = from,
            To = to,
            Why = why ?? "",
        };

        /// <summary>
        /// Keys are sorted ordinally and joined with "|", so the fingerprint depends only on which
        /// keys are present, not on check order; no items give "".
        /// </summary>
        private static string BuildFingerprint(IReadOnlyList<ProHwMismatchItem> items)
        {
            if (items is null || items.Count == 0) return "";
            return string.Join("|", items.Select(i => i.Key).OrderBy(k => k, StringComparer.Ordinal));
        }
    }
}
