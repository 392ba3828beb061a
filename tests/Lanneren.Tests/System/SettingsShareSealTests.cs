using System.Collections.Generic;
using lanneren.Engine.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.SystemOpt;

// The settings-share document: a sealed document verifies; a changed payload, a secret-shaped key
// and a secret or unknown setting from a friend are refused.
public class SettingsShareSealTests
{
    private static string Document(JObject payload, string seal = null)
    {
        var sections = new List<string> { "basic" };
        return JsonConvert.SerializeObject(new SettingsShareExport.ExportDocument
        {
            Kind = SettingsShareExport.Kind,
            Magic = SettingsShareExport.Magic,
            Schema = SettingsShareExport.Schema,
            Sections = sections,
            Payload = payload,
            Seal = seal ?? SettingsShareExport.ComputeSeal(sections, payload),
        });
    }

    [Fact]
    public void Sealed_document_verifies_and_lists_its_sections()
    {
        var json = Document(new JObject { ["basic"] = new JObject { ["settings"] = new JObject { ["FlipOptimizeEnabled"] = "true" } } });
        Assert.True(SettingsShareExport.TryGetPresentSections(json, out var sections, out var error));
        Assert.Null(error);
        Assert.Equal(new[] { "basic" }, sections);
    }

    [Fact]
    public void Changed_payload_and_secret_keys_are_refused()
    {
        var payload = new JObject { ["basic"] = new JObject { ["settings"] = new JObject { ["FlipOptimizeEnabled"] = "true" } } };
        var seal = SettingsShareExport.ComputeSeal(new[] { "basic" }, payload);
        payload["basic"]["settings"]["FlipOptimizeEnabled"] = "false";
        Assert.False(SettingsShareExport.TryParseAndVerify(Document(payload, seal), out _, out var error));
        Assert.Equal("bad_seal", error);

        var secret = new JObject { ["basic"] = new JObject { ["settings"] = new JObject { ["LanneRenMobilePIN"] = "1234" } } };
        Assert.False(SettingsShareExport.TryParseAndVerify(Document(secret), out _, out error));
        Assert.Equal("secrets", error);
    }

    [Fact]
    public void Friend_setting_that_is_secret_or_not_shareable_is_not_applied()
    {
        Assert.False(SettingsShareExport.ApplyOne("app.settings.LanneRenMobilePIN", "1234"));
        Assert.False(SettingsShareExport.ApplyOne("basic.settings.NoSuchKey", "true"));
    }
}
