/*
 * Stores the overlay gamepad settings in UserDataVault and keeps the listener's slot in step with
 * the stored one. Reads go through Read, which yields the default whenever the vault is
 * uninitialized, throws or holds a blank value. Slot and Scale are clamped both on read and on
 * write.
 */
using System;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    // Gamepad settings for the overlay: on/off, which pad, the look scale.
    internal static class OverlayPadPrefs
    {
        /// <summary>
        /// -1 means use whichever pad answers first; 0 to 3 pin one XInput slot.
        /// </summary>
        public const int SlotAuto = -1;

        /// <summary>Fires when Enabled changes.</summary>
        public static event Action? Changed;

        public static bool Enabled
        {
            get => ReadBool("OverlayPadEnabled", false);
            set
            {
                // The write is skipped only when a stored value already equals the new one, so the
                // first explicit set persists even when it matches the default of false.
                if (ReadBool("OverlayPadEnabled", false) == value
                    && Read("OverlayPadEnabled").Length > 0) return;
                UserDataVault.UpsertSettingBool("OverlayPadEnabled", value);
                Changed?.Invoke();
            }
        }

        public static int Slot
        {
            get => Math.Clamp(ReadInt("OverlayPadSlot", SlotAuto), SlotAuto, 3);
            set
            {
                int v = Math.Clamp(value, SlotAuto, 3);
                UserDataVault.UpsertSettingValue("OverlayPadSlot", v.ToString());
                // Pushing the clamped value changes the running poll loop's choice without a
                // restart.
                lanneren.Services.OverlayPadListener.Slot = v;
            }
        }

        public static int Scale
        {
            // A stored 200 reads as 150, and an unparseable value reads as 100.
            get => Math.Clamp(ReadInt("OverlayPadScale", 100), 70, 150);
            set => UserDataVault.UpsertSettingValue("OverlayPadScale", Math.Clamp(value, 70, 150).ToString());
        }

        public static readonly OverlayChipDrag Drag = new("OverlayPadPosX", "OverlayPadPosY");

        private static string Read(string key)
        {
            // Any vault failure or null value becomes an empty string, which every caller treats
            // as missing.
            try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
            catch { return ""; }
        }

        private static bool ReadBool(string key, bool fallback)
        {
            // Blank values return the fallback before GetSettingBool is asked.
            if (string.IsNullOrWhiteSpace(Read(key))) return fallback;
            try { return UserDataVault.GetSettingBool(key, fallback); }
            catch { return fallback; }
        }

        private static int ReadInt(string key, int fallback)
            => int.TryParse(Read(key), out var v) ? v : fallback;
    }
}
