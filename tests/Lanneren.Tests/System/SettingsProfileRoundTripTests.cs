using lanneren.Engine.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.SystemOpt;

// A settings profile exported to its own file and imported back keeps its sections, sealed settings
// and extras; a file whose settings were changed after export is refused and adds nothing.
public class SettingsProfileRoundTripTests
{
    private static SettingsProfileStore.Profile Profile()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-profile-").FullName);
        UserDataVault.SetSettingsLines(new[] { "FlipOptimizeEnabled=true", "language=en" });
        return new SettingsProfileStore.Profile
        {
            Name = "Game night",
            Sections = new() { "basic", "games" },
            Export = JsonConvert.SerializeObject(SettingsShareExport.Build(new[] { "basic" })),
            Extras = new JObject { ["games"] = new JObject { ["monitors"] = new JArray("DISPLAY1 144"), ["steamvr"] = new JArray() } },
        };
    }

    [Fact]
    public void Exported_profile_imports_back_with_its_settings()
    {
        var profile = Profile();
        Assert.Null(SettingsProfileStore.ImportJson(SettingsProfileStore.ExportJson(profile), out var added));
        try
        {
            Assert.Equal(new[] { "basic", "games" }, added.Sections);
            Assert.True(SettingsShareExport.TryParseAndVerify(added.Export, out var doc, out _));
            Assert.Equal("true", (string)doc.Payload["basic"]["settings"]["FlipOptimizeEnabled"]);
            Assert.True(JToken.DeepEquals(profile.Extras, added.Extras));
            Assert.StartsWith("Game night", added.Name);
        }
        finally { SettingsProfileStore.Delete(added.Id); }
    }

    [Fact]
    public void Profile_file_changed_after_export_is_refused()
    {
        var file = JObject.Parse(SettingsProfileStore.ExportJson(Profile()));
        file["settings"]["Payload"]["basic"]["settings"]["FlipOptimizeEnabled"] = "false";
        var before = SettingsProfileStore.GetAll().Count;
        Assert.Equal("bad_seal", SettingsProfileStore.ImportJson(file.ToString(), out var added));
        Assert.Null(added);
        Assert.Equal(before, SettingsProfileStore.GetAll().Count);
    }

    [Fact]
    public void Profile_imported_under_a_thai_calendar_is_stamped_with_this_year()
    {
        var json = SettingsProfileStore.ExportJson(Profile());
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try { Assert.Null(SettingsProfileStore.ImportJson(json, out var added)); SettingsProfileStore.Delete(added.Id); Assert.StartsWith(DateTime.UtcNow.Year + "-", added.CreatedUtc); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }
}
