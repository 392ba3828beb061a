namespace lanneren.Services.Bench;

public sealed partial class BenchHistoryRow
{
    /// <summary>Windows build the run was made on; a baseline for comparison must share it.</summary>
    public string WinBuild { get; set; } = "";
    /// <summary>Version of the app's score formula the run was scored with (BenchSuite.Version);
    /// runs scored under another formula are not compared.</summary>
    public string NruleVersion { get; set; } = "";
}
