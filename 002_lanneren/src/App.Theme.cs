namespace lanneren;

// Theme, language and layout preferences.
public partial class App
{
    public bool NavCollapsed;
    public string UiTheme = "onyx";
    public string UiThemeCustomAcc = "";
    public string UiThemeCustomBg = "";
    public string UiThemeCustomCard = "";
    public string UiThemeCustomFg = "";
    public string UiThemeCustomIcon = "";
    public bool UiWindowGlass;
    public string language = "en-GB";

    /// <summary>Raised after the UI language changed.</summary>
    public static event Action NotifyLang;

    /// <summary>Raised after the theme changed.</summary>
    public static event Action ThemeChanged;
}
