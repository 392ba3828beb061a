using System.Reflection;
using lanneren.Services;
using lanneren.Services.Bench;
using lanneren.Services.Config;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Views;

// The page rules under the Benchmark history chips and the Configurator's start button.
public class TabsListsButtonsTests
{
    // A run shows under the history chip of its family: the part it measures or loads, or "arena".
    [Fact]
    public void A_benchmark_run_is_filed_under_the_chip_of_its_family()
    {
        var category = typeof(BenchmarkView).GetMethod("Category", BindingFlags.NonPublic | BindingFlags.Static)!;
        var chips = (string[])typeof(BenchmarkView).GetField("HistoryCats", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        string Chip(string kind, string mode) => (string)category.Invoke(null, [new BenchHistoryRow { Kind = kind, Mode = mode }])!;

        Assert.Equal("cpu", Chip("bench", "cpu"));
        Assert.Equal("ram", Chip("stress", "stress-ram"));
        Assert.Equal("arena", Chip("bench", "arena-gpu"));
        Assert.Contains(Chip("stress", "stress-gpu"), chips);
    }

    // Start hands the run a copy of the answers; a group switched off with its chip stays off in it.
    [Fact]
    public void The_run_copy_of_the_answers_keeps_the_groups_switched_off()
    {
        var answers = new ConfigAnswers { Scope = "rec" };
        answers.Allow["timer"] = false;
        var copy = (ConfigAnswers)typeof(ConfiguratorView).GetMethod("CopyOf", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [answers])!;

        Assert.False(copy.Wants("timer"));
        Assert.True(copy.Wants("plan"));
    }

    // A step's note is what is being changed now, not a saved result: the result's "applied" text stays
    // empty until the result is saved, so the page and the in-game menu still offer to save it.
    [Fact]
    public void A_run_step_shows_its_note_without_marking_the_result_applied()
    {
        ProSeekRunner.Discard();
        var rows = new List<SeekRow> { new() { Id = "plan" } };
        typeof(ProSeekRunner).GetMethod("Arm", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [rows, "plan", "Power plan: High performance"]);

        var view = ProSeekRunner.Read();
        Assert.Equal("Power plan: High performance", view.Note);
        Assert.Equal("", view.Applied);
    }
}
