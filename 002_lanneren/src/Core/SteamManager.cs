using Microsoft.Win32;

namespace lanneren.Core;

/// <summary>Where the Steam client is installed, as Steam itself records it in the registry.</summary>
internal static class SteamManager
{
    /// <summary>The Steam folder (HKCU SteamPath, else the machine's InstallPath), or null when Steam is not installed.</summary>
    public static string? ReadSteamPathFromRegistry()
    {
        try
        {
            var path = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
                ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath", null) as string;
            return string.IsNullOrWhiteSpace(path) ? null : path.Replace('/', '\\');
        }
        catch (Exception) { return null; }
    }
}
