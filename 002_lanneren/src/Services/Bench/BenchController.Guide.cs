using System.Threading.Tasks;

namespace lanneren.Services.Bench;

public static partial class BenchController
{
    /// <summary>Runs the BIOS guide's stress test (the stage's mode: stress-ram, or stress-cpu on the CPU stages) and waits until it ends; LastError says why it did not start or run.</summary>
    public static async Task RunAsync(int minutes, string mode)
    {
        var err = await StartAsync(mode, minutes);
        if (err != null) { LastError = err; return; }
        while (Running) await Task.Delay(500);
    }
}
