using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Desktop Window Manager (PRO "DwmPro"): Aero Peek off and thumbnails kept live instead of
/// hibernated, so DWM spends less work on the desktop preview while a game runs.
/// </summary>
public static class DwmTweaks
{
    private const string Key = @"Software\Microsoft\Windows\DWM";

    public static void Normal()
    {
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.CurrentUser, Key, "EnableAeroPeek", 0);
        SysOptReg.WriteDword(Registry.CurrentUser, Key, "AlwaysHibernateThumbnails", 0);
        TweakSnapshot.Record("DwmTweaks", before, Snapshot());
    }

    private static string Snapshot() =>
        "peek=" + SysOptReg.ReadDword(Registry.CurrentUser, Key, "EnableAeroPeek")
        + " hibernate=" + SysOptReg.ReadDword(Registry.CurrentUser, Key, "AlwaysHibernateThumbnails");
}
