using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services.Interface;

/// <summary>
/// Interface effects (PRO "UserInterface"/"Visualfx"): transparency off, no minimize/maximize
/// animation, visual effects set to "best performance". RestoreBaseline gives back the Windows
/// defaults: transparency on, animation on, effects chosen by Windows.
/// </summary>
public static class WindowsInterfaceTweaks
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string Metrics = @"Control Panel\Desktop\WindowMetrics";
    private const string Effects = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects";

    public static void ApplyGroupOne() => Set(transparency: 0, animate: "0", effects: 2, "WindowsInterfaceTweaks");

    public static void RestoreBaseline() => Set(transparency: 1, animate: "1", effects: 0, "WindowsInterfaceTweaks.restore");

    private static void Set(int transparency, string animate, int effects, string tweak)
    {
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.CurrentUser, Personalize, "EnableTransparency", transparency);
        using (var key = Registry.CurrentUser.CreateSubKey(Metrics, true))
            key.SetValue("MinAnimate", animate, RegistryValueKind.String);
        SysOptReg.WriteDword(Registry.CurrentUser, Effects, "VisualFXSetting", effects);
        TweakSnapshot.Record(tweak, before, Snapshot());
    }

    private static string Snapshot()
    {
        string animate;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Metrics, false);
            animate = key?.GetValue("MinAnimate") as string ?? "-";
        }
        catch
        {
            animate = "?";
        }
        return "transparency=" + SysOptReg.ReadDword(Registry.CurrentUser, Personalize, "EnableTransparency")
            + ";animate=" + animate
            + ";effects=" + SysOptReg.ReadDword(Registry.CurrentUser, Effects, "VisualFXSetting");
    }
}
