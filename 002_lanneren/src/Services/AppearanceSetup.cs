/*
 * Tracks whether the first-run appearance step is done, choosing between a paywall for non-pro
 * users and a configurator for pro users. Completion is recorded in two places: a bool in
 * UserDataVault when the vault is initialized, and a stamp file under AppPaths.Root, so either
 * record suppresses the step. A force file in the same folder makes the matching step show again
 * regardless of those records. Each persist call deletes it, so it lasts only until the next
 * completion.
 */
using System.IO;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services;

public static class AppearanceSetup
{
    /// <summary>
    /// Decoded once at type initialization by Unmask from the paired arrays; each pair has one key
    /// entry per data entry.
    /// </summary>
    public static readonly string DoneKey = Unmask(
        new uint[]{ 616780278, 203706395, 1170906797, 1231761266, 822318149, 2044706095, 1004497332, 746094427, 1255031249, 337100391, 257768474, 99735615, 2003750195, 726692612, 1456042160, 1812102290, 485118628, 715970823, 1947695073, 1024620338, 948701331 },
        new uint[]{ 616780195, 203706482, 1170906860, 1231761154, 822318133, 2044706122, 1004497365, 746094377, 1255031216, 337100297, 257768569, 99735642, 2003750240, 726692705, 1456042180, 1812102375, 485118676, 715970883, 1947694990, 1024620380, 948701430 }
    );
    public static readonly string PaywallDoneKey = Unmask(
        new uint[]{ 596085747, 1779321333, 474241273, 1453660607, 568766448, 1908161817, 246950322, 766445828, 1156979918, 1902714443, 102535090, 1705088858, 1405251297, 840924500, 573850103, 636134307, 1275426219, 1730357968, 1238884578, 1380132207, 289311835, 1278648561, 584868627 },
        new uint[]{ 596085670, 1779321244, 474241208, 1453660623, 568766336, 1908161916, 246950355, 766445942, 1156979887, 1902714405, 102535121, 1705088831, 1405251249, 840924469, 573849998, 636134356, 1275426250, 1730357948, 1238884494, 1380132139, 289311796, 1278648479, 584868726 }
    );

    /// <summary>
    /// The order of checks decides the result: pro wins, then the force file, then the stamp file,
    /// then the vault flag. For example, a non-pro user with both a stamp file and a force file
    /// still gets true.
    /// </summary>
    public static bool ShouldShowPaywall(bool pro)
    {
        if (pro) return false;
        if (File.Exists(ForcePath())) return true;
        if (File.Exists(PaywallStampPath())) return false;
        if (UserDataVault.IsInitialized
            && UserDataVault.GetSettingBool("UiAppearancePaywallDone", false)) return false;
        return true;
    }

    /// <summary>
    /// Mirrors ShouldShowPaywall for pro users, using the setup stamp and the
    /// "UiAppearanceSetupDone" flag. Both methods share one force file, which reopens whichever
    /// step matches the current pro state.
    /// </summary>
    public static bool ShouldShowConfigurator(bool pro)
    {
        if (!pro) return false;
        if (File.Exists(ForcePath())) return true;
        if (File.Exists(StampPath())) return false;
        if (UserDataVault.IsInitialized
            && UserDataVault.GetSettingBool("UiAppearanceSetupDone", false)) return false;
        return true;
    }

    /// <summary>
    /// The stamp file is written even when the vault is not initialized, so completion is still
    /// recorded. Theme and glass are saved only to the vault.
    /// </summary>
    public static void Persist(string theme, bool glass)
    {
        ClearForce();
        if (UserDataVault.IsInitialized)
        {
            UserDataVault.UpsertSettingValue("UiTheme", RedesignThemeService.Normalize(theme));
            UserDataVault.UpsertSettingBool("UiWindowGlass", glass);
            UserDataVault.UpsertSettingBool("UiAppearanceSetupDone", true);
        }
        WriteStamp(StampPath());
    }

    public static void PersistPaywallSeen()
    {
        ClearForce();
        if (UserDataVault.IsInitialized)
            UserDataVault.UpsertSettingBool("UiAppearancePaywallDone", true);
        WriteStamp(PaywallStampPath());
    }

    /// <summary>
    /// Best effort: any IO error is swallowed, leaving the vault flag, if any, as the only record.
    /// The file's content is never read back; only its existence is checked.
    /// </summary>
    private static void WriteStamp(string path)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(path, "true");
        }
        catch { }
    }

    private static string StampPath() => Path.Combine(AppPaths.Root, "appearance-setup.dat");
    private static string PaywallStampPath() => Path.Combine(AppPaths.Root, "appearance-paywall.dat");
    private static string ForcePath() => Path.Combine(AppPaths.Root, "appearance-setup.force");

    /// <summary>
    /// Errors are ignored; if the delete fails, the force file keeps the step showing on later
    /// checks.
    /// </summary>
    private static void ClearForce()
    {
        try
        {
            string path = ForcePath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Each data entry is XORed with the key entry at the same index, and the low 16 bits are kept
    /// as a char. If key is shorter than data, the indexing throws.
    /// </summary>
    private static string Unmask(uint[] data, uint[] key)
    {
        var chars = new char[data.Length];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = unchecked((char)(data[i] ^ key[i]));
        return new string(chars);
    }
}
