namespace lanneren.Engine;

/// <summary>An exe and the start priority Windows keeps for it ("Normal", "Above normal", "High", ...).</summary>
public sealed class PriorityApp
{
    public string Exe { get; set; } = "";
    public string Priority { get; set; } = "Normal";
}
