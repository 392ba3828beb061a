using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Services.Mcp;
using Xunit;

namespace Lanneren.Tests.Pro;

// The PRO engine hears its settings (live apply, session flags, list names, Configurator services).
public class ProEngineSettingsTests
{
    // optimizePRO's constructor and the WinUI Application need a running App; these paths use neither.
    private static optimizePRO Pro() => (optimizePRO)RuntimeHelpers.GetUninitializedObject(typeof(optimizePRO));

    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    // The case labels of the engine's live switch: the string constants optimizePRO.ApplyOptionLiveCoreAsync loads.
    private static HashSet<string> EngineLiveCases()
    {
        var machine = typeof(optimizePRO).GetNestedTypes(BindingFlags.NonPublic).Single(t => t.Name.Contains("ApplyOptionLiveCoreAsync"));
        var move = machine.GetMethod("MoveNext", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var il = move.GetMethodBody()!.GetILAsByteArray()!;
        var cases = new HashSet<string>();
        for (int i = 0; i + 4 < il.Length; i++)
            if (il[i] == 0x72 && il[i + 4] == 0x70) // ldstr of a user string
                try { cases.Add(move.Module.ResolveString(BitConverter.ToInt32(il, i + 1))); } catch (ArgumentException) { }
        return cases;
    }

    [Fact]
    public void A_list_setting_applied_live_reaches_the_engine_case_of_its_list()
    {
        var labels = (IReadOnlyDictionary<string, string>)typeof(LiveOptionApply)
            .GetField("ProLabels", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var cases = EngineLiveCases();

        foreach (var key in new[] { "suspendprocesslist", "killprocesslist", "excludeslist", "ram_ussage_background" })
        {
            Assert.DoesNotContain(key, cases);
            Assert.Contains(labels[key], cases);
        }
    }

    [Fact]
    public async Task A_session_entered_with_the_exclusions_switch_on_has_its_flag_set()
    {
        var pro = Pro();
        ProSessionRuntime.Activate(new ProSettingsSnapshot { ExcludesList = true, Affinity = true });
        try
        {
            await (Task)typeof(optimizePRO).GetMethod("KernelTimer_ON", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pro, null)!;
            Assert.True(pro.FullScreenAppONOFFexcludes_list_onoff);
            Assert.True(pro.FullScreenAppONOFFafinity_pro_onoff);
        }
        finally
        {
            typeof(ProSessionRuntime).GetProperty(nameof(ProSessionRuntime.Active))!.SetValue(null, null);
        }
    }

    [Fact]
    public void An_MCP_list_edit_is_what_the_engine_reads_and_the_phone_shows()
    {
        var lists = ((string Id, string Key, string What)[])typeof(McpProLists)
            .GetField("Lists", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        ProDataVault.SetList(lists.Single(l => l.Id == "exclude").Key, "vlc;");

        Assert.Equal(new[] { "vlc" }, ProProcessListUi.ParseNames(Pro().GetExcludesList()));
        Assert.Equal("vlc", (string?)MobileOptApi.ListBundle("exclude")["saved"]![0]);
    }

    [Fact]
    public void The_services_a_Configurator_rollback_disables_are_Basic_enabled_groups()
    {
        var app = NewApp();
        app.BasicSvcTelemetry = true;

        Assert.Equal(BasicOptiCatalog.Group("telemetry"), OptimizePC.CatalogServices(app, xbox: false, optimize: true).Select(s => s.Name));
        Assert.Empty(OptimizePC.CatalogServices(app, xbox: true, optimize: true));
    }
}
