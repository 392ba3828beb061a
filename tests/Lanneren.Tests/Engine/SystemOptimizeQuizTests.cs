using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

// Optimize All: hardware advice from the app's info strings, then the quiz on top of it.
public class SystemOptimizeQuizTests
{
    [Fact]
    public void Info_strings_drive_the_hardware_advice()
    {
        var a = SystemOptimizeHardwareAdvisor.Analyze(32, "Ryzen 7 7800X3D|4200|8|16|AM5|PC",
            "NVIDIA;AMD|1;2|AMD Radeon(TM) Graphics;NVIDIA GeForce RTX 4070", "16 GB;16 GB|A|2|6000;6000|x|y|4800|1.35");

        Assert.Equal("Ryzen 7 7800X3D", a.CpuName);
        Assert.Equal(16, a.LogicalProcessors);
        Assert.Equal(6000, a.RamSpeedMhz);
        Assert.True(a.HasDiscreteGpu);
        Assert.Equal("NVIDIA GeForce RTX 4070", a.GpuName);
        Assert.True(a.BlockAutoDrivers);
        Assert.False(a.LowerRamUsage);
    }

    [Fact]
    public void A_kernel_anti_cheat_game_keeps_memory_integrity_on_even_when_allowed_off()
    {
        var advice = new SystemOptimizeAdvice { MemoryIntegrityOn = true };
        SystemOptimizeHardwareAdvisor.ApplyQuiz(advice, new SystemOptimizeQuizAnswers { AllowVbsDisable = true, PlaysValorant = true });
        Assert.False(advice.VbsDisable);

        SystemOptimizeHardwareAdvisor.ApplyQuiz(advice, new SystemOptimizeQuizAnswers { AllowVbsDisable = true });
        Assert.True(advice.VbsDisable);

        SystemOptimizeHardwareAdvisor.ApplyQuiz(advice, new SystemOptimizeQuizAnswers());
        Assert.False(advice.VbsDisable);
    }
}
