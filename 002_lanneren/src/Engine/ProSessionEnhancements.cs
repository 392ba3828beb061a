/*
 * Switches a machine into and out of a gaming session by changing three independent things: the
 * current user's toast-notification settings, the CPU priority class of one game process, and the
 * MMCSS Games task values under HKLM. Each feature has an enter wrapper and an exit wrapper that
 * take the shared Sync lock and call an internal method. The apply side records each prior value
 * in static fields before writing. The restore side writes those records back and clears its
 * applied flag. Every failure, including missing admin rights, is swallowed, so an apply can leave
 * its flag false and the matching restore then does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using lanneren.Engine.Management;

namespace lanneren.Engine
{
    /// <summary>
    /// Gaming-session extras:
    /// <list type="bullet">
    ///   <item>Focus Assist (toast suppression)</item>
    ///   <item>Single-process CPU priority override</item>
    ///   <item>MMCSS Games task tuning (Priority / Scheduling Category / GPU Priority / SFIO Priority)</item>
    /// </list>
    /// </summary>
    public static partial class ProSessionEnhancements
    {
        /// <summary>
        /// Guards the static state below. The public enter/exit wrappers and the Is* properties
        /// take it, and the *Internal methods read and write the fields without taking it
        /// themselves.
        /// </summary>
        private static readonly object Sync = new();
        private static bool _focusApplied;
        /// <summary>
        /// Toast values read before Focus Assist is applied. A null here makes restore delete the
        /// value instead of writing it back.
        /// </summary>
        private static object? _savedToastEnabled;
        private static object? _savedNocToasts;
        private static bool _priorityApplied;
        /// <summary>
        /// PID and original priority class of the changed process. Both are captured only on the
        /// first apply to that process, so repeated applies keep the true original.
        /// </summary>
        private static int _priorityPid;
        private static ProcessPriorityClass _savedPriority;
        private static bool _mmcssApplied;
        /// <summary>
        /// MMCSS values as they were before the apply, keyed case-insensitively by value name.
        /// _mmcssProfileId holds the canonical Id of the profile that was written, and restore
        /// clears both.
        /// </summary>
        private static Dictionary<string, SavedRegValue>? _savedMmcss;
        private static string? _mmcssProfileId;
        /// <summary>
        /// Last priority class written to the game process, set on every successful apply.
        /// </summary>
        private static ProcessPriorityClass _appliedPriorityLevel;

        public static void ApplySessionEnter_FocusOnly()
        {
            lock (Sync)
                ApplyFocusAssistInternal();
        }

        public static void ApplySessionEnter_PriorityOnly(string? gameExe, ProcessPriorityClass priority)
        {
            lock (Sync)
                ApplyGamePriorityInternal(gameExe, priority);
        }

        public static void ApplySessionEnter_MmcssOnly()
        {
            lock (Sync)
            {
                // The level name is passed on unchanged, because ResolveMmcssProfile maps a null
                // or unknown name to MediaPlayback.
                var mmcss = ProSessionRuntime.CurrentOrApp().MmcssLevel;
                ApplyMmcssGamesInternal(mmcss);
            }
        }

        private static void ApplyMmcssGamesInternal(string profileName)
        {
            // Resolving first lets the check below compare canonical Ids. For example, applying
            // "balanced" while "Pro" is active matches and returns without touching the registry.
            var (pid, gpu, pri, cat, sfio) = ResolveMmcssProfile(profileName);

            // Already applied at same level?
            if (_mmcssApplied && string.Equals(pid, _mmcssProfileId, StringComparison.OrdinalIgnoreCase))
                return;

            // If re-applying at a different level, restore first
            if (_mmcssApplied)
                RestoreMmcssGamesInternal();

            try
            {
                // CreateSubKey opens the Games task key for writing and creates it if it is
                // absent. Writing under HKLM normally needs elevation, which is why
                // UnauthorizedAccessException is caught separately.
                using var key = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                    true);
                if (key == null) return;

                // Prior values are captured before any SetValue, so restore can undo exactly these
                // four names. The two priorities are DWord numbers, and the scheduling and SFIO
                // values are strings.
                _savedMmcss = new Dictionary<string, SavedRegValue>(StringComparer.OrdinalIgnoreCase);
                Capture(key, "GPU Priority", RegistryValueKind.DWord);
                Capture(key, "Priority", RegistryValueKind.DWord);
                Capture(key, "Scheduling Category", RegistryValueKind.String);
                Capture(key, "SFIO Priority", RegistryValueKind.String);

                key.SetValue("GPU Priority", gpu, RegistryValueKind.DWord);
                key.SetValue("Priority", pri, RegistryValueKind.DWord);
                key.SetValue("Scheduling Category", cat, RegistryValueKind.String);
                key.SetValue("SFIO Priority", sfio, RegistryValueKind.String);

                // The flags are set only after all four writes succeed. _mmcssProfileId then holds
                // the canonical Id used for the same-level check.
                _mmcssApplied = true;
                _mmcssProfileId = pid;
            }
            catch (UnauthorizedAccessException)
            {
                // Not admin -- best effort
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Restores only MMCSS values changed by <see cref="ApplyMmcssGamesInternal"/>.
        /// </summary>
        public static void RestoreMmcssGamesInternal()
        {
            // Nothing happens unless an apply completed. This method takes no lock itself, and
            // both the exit wrapper and ApplyMmcssGamesInternal call it while Sync is held.
            if (!_mmcssApplied || _savedMmcss == null) return;
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", true);
                if (key == null) return;
                // Each value is restored in its own try, so one failing name does not stop the
                // rest. A saved null is deleted, and does not throw if it is already gone. Any
                // other saved value is written back with its recorded kind.
                foreach (var kv in _savedMmcss)
                {
                    try
                    {
                        if (kv.Value.Value == null)
                            key.DeleteValue(kv.Key, false);
                        else
                            key.SetValue(kv.Key, kv.Value.Value, kv.Value.Kind);
                    }
                    catch (Exception)
                    {
                    }
                }
                // State is cleared only after the key opened. If opening it throws, the record
                // survives and a later call tries again.
                _savedMmcss = null;
                _mmcssApplied = false;
                _mmcssProfileId = null;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }
        }

        public static bool IsMmcssApplied
        {
            get { lock (Sync) return _mmcssApplied; }
        }

        public static void RestoreSessionExit_FocusOnly()
        {
            lock (Sync)
                RestoreFocusAssistInternal();
        }

        public static void RestoreSessionExit_PriorityOnly()
        {
            lock (Sync)
                RestoreGamePriorityInternal();
        }

        public static void RestoreSessionExit_MmcssOnly()
        {
            lock (Sync)
                RestoreMmcssGamesInternal();
        }

        /// <summary>
        /// Sets the priority class of the running game process.
        /// </summary>
        public static void ApplyGamePriorityInternal(string? gameExe, ProcessPriorityClass priority)
        {
            // Blank names are ignored. The using disposes the Process handle, not the game process
            // itself.
            if (string.IsNullOrWhiteSpace(gameExe)) return;
            using Process? target = ResolveProcess(gameExe);
            if (target == null || target.HasExited) return;

            // A different PID means another process is now the target. The old process gets its
            // original class back before the new one is captured. Example: game A goes from Normal
            // to High, then game B goes from Normal to High; A returns to Normal and B's Normal is
            // saved.
            if (_priorityApplied && _priorityPid != target.Id)
                RestoreGamePriorityInternal();

            try
            {
                // The original class is saved only on the first apply to a process, so Normal,
                // then High, then AboveNormal still restores Normal.
                if (!_priorityApplied)
                {
                    _savedPriority = target.PriorityClass;
                    _priorityPid = target.Id;
                }
                // If setting the class throws, the catch leaves the flags as they were.
                target.PriorityClass = priority;
                _priorityApplied = true;
                _appliedPriorityLevel = priority;
            }
            catch (Exception)
            {
            }
        }

        public static void RestoreGamePriorityInternal()
        {
            if (!_priorityApplied) return;
            // The flag is cleared before the attempt, so an exited process is simply forgotten.
            // _priorityPid keeps the last PID, and GamePriorityPid still reports it.
            _priorityApplied = false;
            try
            {
                using var proc = Process.GetProcessById(_priorityPid);
                if (!proc.HasExited)
                    proc.PriorityClass = _savedPriority;
            }
            catch
            {
                // process already gone
            }
        }

        public static bool IsGamePriorityApplied
        {
            get { lock (Sync) return _priorityApplied; }
        }

        public static int GamePriorityPid
        {
            get { lock (Sync) return _priorityPid; }
        }

        /// <summary>
        /// A registry value and its kind as read before an MMCSS write. Restore uses the kind to
        /// write the value back as the same type.
        /// </summary>
        private struct SavedRegValue { public object? Value; public RegistryValueKind Kind; }

        private static void ApplyFocusAssistInternal()
        {
            // Applying twice does nothing. This way the saved values stay the pre-session ones and
            // are not overwritten by the zeros written here.
            if (_focusApplied) return;
            try
            {
                const string path = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\Cache\DefaultAccount";
                // Changes are made only when the quiet-hours settings entry exists in the
                // CloudStore cache. That key is opened read-only and only tested for presence.
                using var profileKey = Registry.CurrentUser.OpenSubKey($@"{path}\$$windows.data.notifications.quiethourssettings\Current", false);
                if (profileKey != null)
                {
                    using var windowsKey = Registry.CurrentUser.OpenSubKey(path, true);
                    if (windowsKey != null)
                    {
                        _savedToastEnabled = windowsKey.GetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED");
                        // The two toast switches are zeroed independently. _focusApplied becomes
                        // true whenever the quiet-hours entry exists, even if neither writable key
                        // opened.
                        windowsKey.SetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED", 0, RegistryValueKind.DWord);
                    }

                    using var notifKey = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings", true);
                    if (notifKey != null)
                    {
                        _savedNocToasts = notifKey.GetValue("NocToasts");
                        notifKey.SetValue("NocToasts", 0, RegistryValueKind.DWord);
                    }

                    _focusApplied = true;
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }
        }

        private static void RestoreFocusAssistInternal()
        {
            if (!_focusApplied) return;
            try
            {
                const string cloudStorePath = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\Cache\DefaultAccount";
                using var cloudStoreRoot = Registry.CurrentUser.OpenSubKey(cloudStorePath, true);
                if (cloudStoreRoot != null)
                {
                    // The toast value is written back without a kind, so the kind is inferred from
                    // the saved object, while NocToasts is forced to DWord. A null saved value
                    // deletes the entry.
                    if (_savedToastEnabled != null)
                        cloudStoreRoot.SetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED", _savedToastEnabled);
                    else
                        cloudStoreRoot.DeleteValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED", false);
                }

                using var notifyKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings", true);
                if (notifyKey != null)
                {
                    if (_savedNocToasts != null)
                        notifyKey.SetValue("NocToasts", _savedNocToasts, RegistryValueKind.DWord);
                    else
                        notifyKey.DeleteValue("NocToasts", false);
                }

                // Cleared only after both keys were handled. An exception leaves the flag set, so
                // a later restore runs again.
                _focusApplied = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// MMCSS \ Multimedia \ Playback priority profiles.
        /// Higher numbers take scheduler priority.
        /// </summary>
        private static (string Id, int Gpu, int Pri, string Cat, string Sfio) ResolveMmcssProfile(
            string? explicitLevel)
        {
            // Null or unrecognized names fall back to MediaPlayback, so the Id returned is always
            // one of four canonical spellings; callers compare that Id, not the raw input, to
            // detect a same-level re-apply. Example: " PRO " trims and lowercases to "pro" and
            // yields Id "Pro", GPU 60, Priority 24. The levels the PRO page and the phone save
            // (MobileOptApi) name the profiles by their strength: Mild is MediaPlayback, Balanced
            // Pro, Aggressive AudioProduction.
            return (explicitLevel ?? "MediaPlayback").Trim().ToLowerInvariant() switch
            {
                "audioproduction" or "aggressive" => ("AudioProduction", 100, 32, "High", "Low"),
                "videoediting" => ("VideoEditing", 95, 31, "High", "Low"),
                "pro" or "balanced" => ("Pro", 60, 24, "Medium", "Normal"),
                "mediaplayback" or "mild" => ("MediaPlayback", 8, 8, "Medium", "Normal"),
                _ => ("MediaPlayback", 8, 8, "Medium", "Normal"),
            };
        }
    }
}
