using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class SeekChoiceTests
{
    [Fact]
    public void Only_the_option_above_the_references_drift_without_losing_its_1pct_low_beats_the_reference()
    {
        var rows = new List<SeekRow>
        {
            new() { Id = "prio-normal", Group = "prio", State = SeekState.Done, Avg = 100, Low = 60 },
            new() { Id = "prio-above", Group = "prio", State = SeekState.Done, Avg = 101.5, Low = 60 }, // inside the 2% drift
            new() { Id = "prio-high", Group = "prio", State = SeekState.Done, Avg = 104, Low = 52 },    // faster, 1% low far down
            new() { Id = "cores-reserve", Group = "cores", State = SeekState.Done, Avg = 103, Low = 61 },
        };
        var reference = new SeekRow { Id = "prio-normal", State = SeekState.Done, Avg = 100, Low = 60 };

        var winners = rows.Skip(1).Where(r =>
        {
            ProSeekRunner.Judge(rows, r.Id, "prio-normal", (100, 60), drift: 0.02);
            return ProSeekRunner.Beats(rows.First(x => x.Id == r.Id), reference);
        }).Select(r => r.Id).ToList();

        Assert.Equal(new[] { "cores-reserve" }, winners);
    }
}
