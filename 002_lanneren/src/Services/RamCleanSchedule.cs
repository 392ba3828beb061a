/*
 * Keeps one periodic RAM-clean timer in step with a stored interval in minutes. Values are snapped
 * to Choices, and anything else means 0, or off. SetMinutes persists the value through
 * UserDataVault. Arm replaces the single Timer under Gate. ArmFromSettings starts the schedule and
 * hooks LicenseUiChanged once, so the timer is re-armed when pro access changes. Without pro
 * catalog access the timer is forced off. Each tick calls RamCleanSession.RunScheduledAsync.
 */
using System;
using System.Globalization;
using System.Threading;
using lanneren.Engine.Management;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services
{
    public static class RamCleanSchedule
    {
        /// <summary>
        /// The value stored under this key is an integer written in invariant culture.
        /// </summary>
        public static string SettingKey = "RamCleanScheduleMin";
        /// <summary>
        /// Index 0 means off; IndexOf and the settings UI work with positions in this array.
        /// </summary>
        public static readonly int[] Choices = { 0, 15, 30, 60, 120, 240 };

        /// <summary>
        /// Yields 0 when the vault is not initialized, the read throws, or the stored value is not
        /// one of Choices, so a stored "45" reads as off.
        /// </summary>
        public static int CurrentMinutes
        {
            get
            {
                if (!UserDataVault.IsInitialized) return 0;
                try { return Snap(UserDataVault.GetSettingValue(SettingKey)); }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Unknown values map to index 0, so 60 gives 3 and 45 gives 0.
        /// </summary>
        public static int IndexOf(int minutes)
        {
            for (var i = 0; i < Choices.Length; i++)
                if (Choices[i] == minutes) return i;
            return 0;
        }

        public static string LabelKey(int minutes) => minutes switch
        {
            15  => "ram_clean_schedule_15",
            30  => "ram_clean_schedule_30",
            60  => "ram_clean_schedule_60",
            120 => "ram_clean_schedule_120",
            240 => "ram_clean_schedule_240",
            _   => "ram_clean_schedule_off"
        };

        public static void SetMinutes(int minutes)
        {
            minutes = Snap(minutes);
            if (UserDataVault.IsInitialized)
            {
                var value = minutes.ToString(CultureInfo.InvariantCulture);
                // Writes only when the stored string differs. A failed read or write is ignored,
                // and the timer is still armed.
                try { if (!string.Equals(UserDataVault.GetSettingValue(SettingKey) ?? "", value)) UserDataVault.UpsertSettingValue(SettingKey, value); }
                catch { }
            }
            // Uses restart: true, so choosing the same interval again restarts its countdown.
            Arm(minutes, restart: true);
        }

        public static void ArmFromSettings()
        {
            // _hooked becomes 1 on the first call even if no App is current then, so later calls
            // never attach the handler.
            if (Interlocked.Exchange(ref _hooked, 1) == 0
                && Microsoft.UI.Xaml.Application.Current is App app)
                app.LicenseUiChanged += (_, _) => Arm(CurrentMinutes, restart: false);
            Arm(CurrentMinutes, restart: false);
        }

        private static int Snap(int minutes)
        {
            for (var i = 0; i < Choices.Length; i++)
                if (Choices[i] == minutes) return minutes;
            return 0;
        }

        private static int Snap(string raw)
        {
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)) return 0;
            return Snap(m);
        }

        private static void Arm(int minutes, bool restart)
        {
            // Without pro access the requested interval is treated as 0, which disposes any
            // running timer.
            if (Microsoft.UI.Xaml.Application.Current is not App app || !app.HasProCatalogAccess())
                minutes = 0;

            lock (Gate)
            {
                // Skips the rebuild when nothing changed, either because the schedule is off or
                // because a timer with the same interval exists. The int.MinValue start value
                // makes the first call always proceed.
                if (!restart && minutes == _armedMinutes && (minutes <= 0 || _timer != null)) return;
                _armedMinutes = minutes;
                _timer?.Dispose();
                _timer = null;
                if (minutes <= 0) return;
                var span = TimeSpan.FromMinutes(minutes);
                // Due time equals the period, so with 30 the first clean runs after 30 minutes and
                // then every 30 minutes.
                _timer = new Timer(_ => OnTick(), null, span, span);
            }
        }

        private static void OnTick()
        {
            // _armedMinutes is read without the lock. A tick that races a disarm sees 0 and does
            // nothing.
            if (_armedMinutes <= 0) return;
            RamCleanSession.RunScheduledAsync();
        }

        private static readonly object Gate = new();
        private static Timer _timer;
        private static int _hooked;
        private static volatile int _armedMinutes = int.MinValue;
    }
}
