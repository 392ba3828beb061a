using System.Threading.Tasks;

namespace lanneren.Services.Bench;

public static partial class BenchController
{
    /// <summary>Runs the BIOS guide's stress test (the stage's mode: stress-ram, or stress-cpu on the CPU stages; the RAM
    /// stress with the guide's profile for this CPU) and waits until it ends; LastError says why it did not start or run. The
    /// window stays up: the guide shows the run on its own card.</summary>
    public static async Task RunAsync(int minutes, string mode, string ramProfile = null)
    {
        var err = await StartAsync(mode, minutes, ramProfile, keepWindow: true);
        if (err != null) { LastError = err; return; }
        while (Running) await Task.Delay(500);
    }
}
