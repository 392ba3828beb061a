using lanneren.Engine.Management;

namespace lanneren;

// The settings API the pages call. All values live in the one settings store the code uses
// everywhere: UserDataVault's key=value settings lines (AppSettingsLoader and OverlayPrefs read the
// same lines back into App at startup). A bool setting also goes into its App field as the
// loader puts it there (the UI toggle path); a setting that a running optimization applies live
// is handed on to LiveOptionApply. A string setting's App field is set by the caller.
public partial class App
{
    /// <summary>Stores a bool setting ("true"/"false"), puts it into App and applies it live.</summary>
    public void SettingUse(string key, bool enabled)
    {
        UserDataVault.UpsertSettingBool(key, enabled);
        lanneren.Services.AppSettingsLoader.ApplyBoolSetting(this, key, enabled);
        lanneren.Services.LiveOptionApply.OnSetting(key);
    }

    /// <summary>Stores a string setting and applies it live.</summary>
    public void SettingStringSave(string key, string value)
    {
        UserDataVault.UpsertSettingValue(key, value ?? "");
        lanneren.Services.LiveOptionApply.OnSetting(key);
    }

    /// <summary>A stored string setting, or fallback when it is missing or blank.</summary>
    public string SettingStringRead(string key, string fallback)
    {
        if (!UserDataVault.IsInitialized) return fallback;
        string value = UserDataVault.GetSettingValue(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>A stored setting as written, or null.</summary>
    public string SettingGet(string key) =>
        UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) : null;

    /// <summary>The stored PowerShell 7 answer; null when none was stored yet.</summary>
    public bool? GetCachedHomePowerShellMainstream()
    {
        string value = SettingGet("HomePowerShellMainstream");
        if (string.IsNullOrWhiteSpace(value)) return null;
        return UserDataVault.GetSettingBool("HomePowerShellMainstream", false);
    }

    public void SavePowerShellChoice(bool mainstream, bool halt)
    {
        UserDataVault.UpsertSettingBool("HomePowerShellMainstream", mainstream);
        UserDataVault.UpsertSettingBool("HomePowerShellHalt", halt);
    }

    /// <summary>Sets digit index (0..3) of the mobile pairing PIN and stores the PIN.</summary>
    public void MobilePin(int index, string digit)
    {
        if (index < 0 || index > 3) return;
        if (PIN_CODE == null || PIN_CODE.Length < 4) Array.Resize(ref PIN_CODE, 4);
        PIN_CODE[index] = string.IsNullOrEmpty(digit) ? null : digit.Substring(0, 1);
        SettingStringSave("LanneRenMobilePIN", string.Concat(PIN_CODE.Select(d => d ?? "")));
    }

    /// <summary>Loads the stored mobile pairing PIN into PIN_CODE (one digit an entry).</summary>
    public void ReadMobilePinFromFile()
    {
        string pin = SettingGet("LanneRenMobilePIN") ?? "";
        PIN_CODE = pin.Length == 0 ? null : pin.Take(4).Select(c => c.ToString()).ToArray();
    }
}
