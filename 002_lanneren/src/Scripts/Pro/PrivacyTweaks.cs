using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Scripts.Pro
{
    /// <summary>
    /// Privacy restrictions of the Pro mode for the signed-in user: no advertising ID, no tailored
    /// experiences from diagnostic data, no suggested or silently installed Store apps, no online
    /// speech recognition. Revert writes the Windows defaults back.
    /// </summary>
    public static class PrivacyTweaks
    {
        private const string Advertising = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
        private const string Privacy = @"Software\Microsoft\Windows\CurrentVersion\Privacy";
        private const string Content = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        private const string Speech = @"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy";

        private static readonly (string Key, string Value)[] Switches =
        {
            (Advertising, "Enabled"),
            (Privacy, "TailoredExperiencesWithDiagnosticDataEnabled"),
            (Content, "SubscribedContent-338393Enabled"),
            (Content, "SilentInstalledAppsEnabled"),
            (Speech, "HasAccepted"),
        };

        public static void ApplyPrivacyRestrictions() => SetAll(0, "PrivacyTweaks");

        public static void RevertPrivacyRestrictions() => SetAll(1, "PrivacyTweaks.restore");

        private static void SetAll(int value, string tweak)
        {
            string before = Snapshot();
            foreach (var (key, name) in Switches)
                SysOptReg.WriteDword(Registry.CurrentUser, key, name, value);
            TweakSnapshot.Record(tweak, before, Snapshot());
        }

        private static string Snapshot() =>
            string.Join(";", Switches.Select(s => s.Value + "=" + SysOptReg.ReadDword(Registry.CurrentUser, s.Key, s.Value)));
    }
}
