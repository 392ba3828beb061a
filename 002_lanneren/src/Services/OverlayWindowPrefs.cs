/*
 * Stores two overlay-window flags, dock-to-center and blur, as settings in UserDataVault. Each
 * getter treats a stored "1", "true" or "True" as on; a missing value, an uninitialized vault or
 * any exception reads as off. Setters write through UpsertSettingBool and discard any exception.
 */
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>User prefs for the overlay window.</summary>
internal static class OverlayWindowPrefs
{
    private static readonly string BlurKey = "OverlayWindowBlur";
    private static readonly string DockCenterKey = "OverlayDockCenter";

    public static bool DockCenter
    {
        get
        {
            try
            {
                // Checking initialization first lets callers read this before the vault is ready
                // and get false instead of an error.
                if (!UserDataVault.IsInitialized) return false;
                string text = UserDataVault.GetSettingValue(DockCenterKey) ?? "";
                // Matching is exact, so "TRUE" or "yes" fall through to the "True" check and yield
                // false.
                if (!(text == "1" || text == "true"))
                {
                    return text == "True";
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        set
        {
            try
            {
                // Errors are discarded, so the caller gets no sign that the value was not saved.
                UserDataVault.UpsertSettingBool(DockCenterKey, value);
            }
            catch
            {
            }
        }
    }

    public static bool Blur
    {
        get
        {
            try
            {
                if (!UserDataVault.IsInitialized) return false;
                string text = UserDataVault.GetSettingValue(BlurKey) ?? "";
                // Same parsing as DockCenter: a null setting becomes "" and therefore false.
                if (!(text == "1" || text == "true"))
                {
                    return text == "True";
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        set
        {
            try
            {
                UserDataVault.UpsertSettingBool(BlurKey, value);
            }
            catch
            {
            }
        }
    }
}
