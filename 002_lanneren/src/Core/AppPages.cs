namespace lanneren.Core;

/// <summary>
/// The shell pages a lanneren:// link can open, by the name of their sidebar RadioButton
/// (AppShell.FindNavRadio looks them up by that name).
/// </summary>
internal static class AppPages
{
    public const string Dashboard = "Menu_Welcome";
    public const string Gaming = "Menu_OptimizeGames";
    public const string Device = "Menu_About";
    public const string System = "Menu_OptimizeSystem";
    public const string Bios = "Menu_OptimizeBios";
    public const string Optimize = "Menu_OptimizeStatus";
    public const string GameMode = "Menu_OptimizePro";
    public const string ToolLoadout = "Menu_Tools";
    public const string Backup = "Menu_OptimizeApps";
    public const string Activity = "Menu_Fps";
    public const string MobileSetup = "Menu_Counters";
    public const string Settings = "Menu_Settings";
    public const string Requests = "Menu_Requests";
    public const string Friends = "Menu_Friends";
}
