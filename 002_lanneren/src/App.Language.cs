using lanneren.Core;
using lanneren.Services;

namespace lanneren;

// Reloading the settings into App and changing the UI language.
public partial class App
{
    /// <summary>Reloads every setting from the store into App.</summary>
    public void ReadSettings() => AppSettingsLoader.LoadFromVault(this);

    /// <summary>The stored UI language ("pl-PL" / "en-GB"); the running one when none is stored.</summary>
    public string ReadLangFile() => AppLanguage.Normalize(SettingStringRead("language", language));

    /// <summary>
    /// Stores a new UI language. With preview the running UI switches at once; with
    /// restartProgram the app restarts in it.
    /// </summary>
    public void LangChanger(string lang, bool restartProgram, bool preview)
    {
        string normalized = AppLanguage.Normalize(lang);
        SettingStringSave("language", normalized);
        if (preview)
        {
            language = normalized;
            AppLanguage.Apply(this);
            NotifyLang?.Invoke();
        }
        if (restartProgram)
            RestartApplication("-newlang");
    }
}
