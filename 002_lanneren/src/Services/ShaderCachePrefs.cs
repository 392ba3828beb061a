/*
 * Maps each shader-cache target flag to its own boolean setting in UserDataVault. Load builds the
 * flag set by reading all five keys, and Save writes each flag back under the same key, so the two
 * must keep the same key-to-flag pairing. Both stop early when the vault is not initialized: Load
 * then reports All and Save does nothing.
 */
using System;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Which GPU shader-cache targets the user wants cleaned, persisted in the user-data
/// settings store.
/// </summary>
public static class ShaderCachePrefs
{
    public static string KeyDirectX = "ShaderCacheCleanDx";
    public static string KeyNvidia = "ShaderCacheCleanNvidia";
    public static string KeyAmd = "ShaderCacheCleanAmd";
    public static string KeyIntel = "ShaderCacheCleanIntel";
    public static string KeyVulkan = "ShaderCacheCleanVulkan";

    /// <summary>
    /// Active targets. Defaults to everything enabled, and degrades to everything
    /// enabled when storage is unavailable.
    /// </summary>
    public static ShaderCacheCleaner.ShaderCacheTarget Load()
    {
        // This gives the same result a fresh store does, since Read falls back to true for each
        // absent key.
        if (!UserDataVault.IsInitialized) return ShaderCacheCleaner.ShaderCacheTarget.All;
        // Any exception while reading drops the partly built set and returns All instead.
        try
        {
            var t = ShaderCacheCleaner.ShaderCacheTarget.None;
            if (Read(KeyDirectX)) t |= ShaderCacheCleaner.ShaderCacheTarget.DirectX;
            if (Read(KeyNvidia)) t |= ShaderCacheCleaner.ShaderCacheTarget.Nvidia;
            if (Read(KeyAmd)) t |= ShaderCacheCleaner.ShaderCacheTarget.Amd;
            if (Read(KeyIntel)) t |= ShaderCacheCleaner.ShaderCacheTarget.Intel;
            if (Read(KeyVulkan)) t |= ShaderCacheCleaner.ShaderCacheTarget.Vulkan;
            return t;
        }
        catch { return ShaderCacheCleaner.ShaderCacheTarget.All; }
    }

    public static void Save(ShaderCacheCleaner.ShaderCacheTarget targets)
    {
        if (!UserDataVault.IsInitialized) return;
        try
        {
            Write(KeyDirectX, (targets & ShaderCacheCleaner.ShaderCacheTarget.DirectX) != 0);
            Write(KeyNvidia, (targets & ShaderCacheCleaner.ShaderCacheTarget.Nvidia) != 0);
            Write(KeyAmd, (targets & ShaderCacheCleaner.ShaderCacheTarget.Amd) != 0);
            Write(KeyIntel, (targets & ShaderCacheCleaner.ShaderCacheTarget.Intel) != 0);
            Write(KeyVulkan, (targets & ShaderCacheCleaner.ShaderCacheTarget.Vulkan) != 0);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// A key that is absent counts as enabled, so a store with no saved choices loads as all five
    /// targets.
    /// </summary>
    private static bool Read(string key) => UserDataVault.GetSettingBool(key, fallback: true);

    private static void Write(string key, bool on)
    {
        var v = on ? "true" : "false";
        // Skips the upsert when the stored text already matches, ignoring case; a missing value
        // compares as empty and so is always written.
        if (string.Equals(UserDataVault.GetSettingValue(key) ?? "", v, StringComparison.OrdinalIgnoreCase)) return;
        UserDataVault.UpsertSettingValue(key, v);
    }
}
