using lanneren.Services.BiosTune;
using Xunit;

namespace Lanneren.Tests.Services;

public class BiosTuneRulesTests
{
    [Fact]
    public void Compiled_rules_are_sane()
    {
        Assert.True(new BiosTuneRuleData().Sane());
    }

    [Fact]
    public void A_copy_with_repeated_fclk_steps_is_rejected()
    {
        var r = new BiosTuneRuleData { Fclk = [2033, 2033, 2100] };
        Assert.False(r.Sane());
    }

    [Fact]
    public void A_copy_whose_ddr4_part_is_out_of_range_is_rejected_whole()
    {
        var r = new BiosTuneRuleData();
        r.Ddr4.MinMt = 2000;
        Assert.False(r.Sane());
    }

    [Fact]
    public void Micro_split_makes_one_step_per_group_and_rung_and_the_last_keeps_the_stage_test()
    {
        var plan = new BiosTuneStepPlan
        {
            Number = 4,
            TestMinutes = 30,
            Changes = new[]
            {
                new BiosTuneChange { Menu = "rcd", Now = "40", Target = "36" },
                new BiosTuneChange { Menu = "rp", Now = "40", Target = "36" },
                new BiosTuneChange { Menu = "wtrs", Now = "4", Target = "4" },
                new BiosTuneChange { Menu = "trfc1", Now = "700", Target = "600", Rung = 1 },
            },
        };

        var steps = BiosTuneMicro.Split(plan);

        Assert.Equal(new[] { "row", "rfc" }, steps.Select(s => s.Group));
        Assert.Equal(2, steps[0].Changes.Count);
        Assert.Equal(BiosTuneRuleData.Current.Micro.ShortMin, steps[0].TestMinutes);
        Assert.Equal(30, steps[1].TestMinutes);
        Assert.True(steps[1].Milestone);
    }

    [Fact]
    public void Micro_split_of_a_skipped_plan_is_empty_and_a_change_free_validation_is_one_milestone()
    {
        var change = new BiosTuneChange { Menu = "rcd", Now = "40", Target = "36" };
        Assert.Empty(BiosTuneMicro.Split(new BiosTuneStepPlan { Number = 4, Skip = true, Changes = new[] { change } }));

        var v = Assert.Single(BiosTuneMicro.Split(new BiosTuneStepPlan { Number = 9, TestMinutes = 60 }));
        Assert.Equal("validate", v.Group);
        Assert.Equal(60, v.TestMinutes);
    }
}

public class BiosTuneCpuStageTests
{
    [Fact]
    public void Stage_one_sets_amd_limits_scalar_1x_and_curve_optimizer_minus_10_then_minus_15()
    {
        var d = new BiosTuneDiagnosis { Platform = BiosTunePlatform.Am5Ddr5, Ppt = 1000, Tdc = 1000, Edc = 1000, Scalar = 10f };

        var plan = BiosTuneRules.ForStep(1, d);

        Assert.Equal(new[] { "pbo", "scalar", "co", "co" }, plan.Changes.Select(c => c.Menu));
        Assert.Equal(new[] { "-10", "-15" }, plan.Changes.Where(c => c.Menu == "co").Select(c => c.Target));
    }

    [Fact]
    public void Stage_one_keeps_a_curve_optimizer_already_at_minus_15_or_stronger()
    {
        var d = new BiosTuneDiagnosis { Platform = BiosTunePlatform.Am5Ddr5, Ppt = 142, Tdc = 110, Edc = 170, CoMax = -20 };

        Assert.Empty(BiosTuneRules.ForStep(1, d).Changes);
    }
}
