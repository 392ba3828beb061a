using lanneren.Core;

namespace lanneren;

/// <summary>
/// Named UI texts read through the language tables (LangExtension); the text after the key is the
/// fallback shown when the table has no entry. Other parts add their own keys in their own
/// Strings.*.cs partial.
/// </summary>
internal static partial class Strings
{
    // Overlay paywall: the paid modules (name, description) and the web-overlay features.
    public static string OvPayMod_Settings => LangExtension.Get("OvPayMod_Settings", "Overlay settings");
    public static string OvPayMod_Settings_D => LangExtension.Get("OvPayMod_Settings_D", "Look, position and size of every module.");
    public static string OvPayMod_Perf => LangExtension.Get("OvPayMod_Perf", "Performance");
    public static string OvPayMod_Perf_D => LangExtension.Get("OvPayMod_Perf_D", "FPS, 1% low, CPU and GPU load in game.");
    public static string OvPayMod_Music => LangExtension.Get("OvPayMod_Music", "Music");
    public static string OvPayMod_Music_D => LangExtension.Get("OvPayMod_Music_D", "What is playing, with controls in game.");
    public static string OvPayMod_Input => LangExtension.Get("OvPayMod_Input", "Input");
    public static string OvPayMod_Input_D => LangExtension.Get("OvPayMod_Input_D", "Keys and mouse shown on screen.");
    public static string OvPayMod_Seek => LangExtension.Get("OvPayMod_Seek", "Settings finder");
    public static string OvPayMod_Seek_D => LangExtension.Get("OvPayMod_Seek_D", "Measures which settings give this game more FPS.");
    public static string OvPayMod_Mixer => LangExtension.Get("OvPayMod_Mixer", "Mixer");
    public static string OvPayMod_Mixer_D => LangExtension.Get("OvPayMod_Mixer_D", "Volume of each app without leaving the game.");
    public static string OvPayMod_Sens => LangExtension.Get("OvPayMod_Sens", "Sensitivity");
    public static string OvPayMod_Sens_D => LangExtension.Get("OvPayMod_Sens_D", "Converts mouse sensitivity between games.");
    public static string OvPayMod_Web => LangExtension.Get("OvPayMod_Web", "Web overlay");
    public static string OvPayMod_Web_D => LangExtension.Get("OvPayMod_Web_D", "A browser on top of the game.");

    public static string OvPayWeb_F1 => LangExtension.Get("OvPayWeb_F1", "Tabs over the game");
    public static string OvPayWeb_F1D => LangExtension.Get("OvPayWeb_F1D", "Open pages without leaving the game.");
    public static string OvPayWeb_F2 => LangExtension.Get("OvPayWeb_F2", "Pinned panel");
    public static string OvPayWeb_F2D => LangExtension.Get("OvPayWeb_F2D", "Keep a page on screen while you play.");
    public static string OvPayWeb_F3 => LangExtension.Get("OvPayWeb_F3", "Opacity");
    public static string OvPayWeb_F3D => LangExtension.Get("OvPayWeb_F3D", "See the game through the page.");
    public static string OvPayWeb_F4 => LangExtension.Get("OvPayWeb_F4", "Picture in picture");
    public static string OvPayWeb_F4D => LangExtension.Get("OvPayWeb_F4D", "Videos in a small window over the game.");
    public static string OvPayWeb_F5 => LangExtension.Get("OvPayWeb_F5", "Bookmarks and history");
    public static string OvPayWeb_F5D => LangExtension.Get("OvPayWeb_F5D", "Import them from your browser.");
    public static string OvPayWeb_F6 => LangExtension.Get("OvPayWeb_F6", "Downloads");
    public static string OvPayWeb_F6D => LangExtension.Get("OvPayWeb_F6D", "Files save where you choose.");
}
