using System.Threading.Tasks;

namespace lanneren.Services.Bench;

public static partial class BenchController
{
    /// <summary>Runs the memory stress test for the BIOS guide and waits until it ends; LastError says why it did not start or run.</summary>
    public static async Task RunAsync(int minutes)
    {
        var err = await StartAsync("stress-ram", minutes);
        if (err != null) { LastError = err; return; }
        while (Running) await Task.Delay(500);
    }
}
