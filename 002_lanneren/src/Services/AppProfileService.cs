using System;
using System.IO;
using System.Text;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    // The Settings page's data buttons. A settings file is the share document of every section
    // (SettingsShareExport); a file that is a saved settings profile (SettingsProfileStore's
    // "lanneren.settings.profile" kind) is handed to the profile import instead.
    internal static class AppProfileService
    {
        public sealed class ProfilesInfo
        {
            public int Version { get; init; }
        }

        public sealed class ImportOutcome
        {
            public bool HasProfiles => Profiles != null;
            public ProfilesInfo? Profiles { get; init; }
            public SettingsShareExport.ImportResult? Result { get; init; }
        }

        public static void ExportSettings(string path)
        {
            var doc = SettingsShareExport.Build(SettingsShareExport.AllSections);
            File.WriteAllText(path, SettingsShareExport.ToReadableJson(doc), new UTF8Encoding(false));
        }

        /// <summary>Applies a settings file; throws with the import's reason when nothing could be applied.</summary>
        public static ImportOutcome ImportSettings(string path)
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            try
            {
                var root = JObject.Parse(json);
                if (root.Value<string>("kind") == SettingsProfileStore.FileKind)
                    return new ImportOutcome { Profiles = new ProfilesInfo { Version = root.Value<int?>("schema") ?? 0 } };
            }
            catch (Newtonsoft.Json.JsonException) { }
            var result = SettingsShareExport.Import(json, SettingsShareExport.AllSections);
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "import");
            return new ImportOutcome { Result = result };
        }
    }

    internal static class ProfilesImport
    {
        internal static class ExportScheme
        {
            /// <summary>Adds the profile in the file to the saved profiles; the outcome goes to status when given.</summary>
            public static void ImportFile(string path, TextBlock? status)
            {
                string error;
                SettingsProfileStore.Profile? added = null;
                try { error = SettingsProfileStore.ImportJson(File.ReadAllText(path, Encoding.UTF8), out added); }
                catch (IOException ex) { error = ex.Message; }
                if (status != null)
                    status.Text = error == null
                        ? string.Format(LangExtension.Get("setprof_imported", "Dodano profil „{0}”."), added?.Name ?? "")
                        : LangExtension.Get("setprof_import_fail", "Nie udało się wczytać profilu.") + " (" + error + ")";
            }
        }
    }

    // Lines of the Settings page's data log (the app's crash probe log).
    internal static class StatusLog
    {
        public static void Info(string text) => CrashProbe.Line("settings: " + text);

        public static void Err(string text) => CrashProbe.Line("settings error: " + text);
    }
}
