namespace lanneren.Engine;

public sealed partial class ProQuizAnswers
{
    /// <summary>Processes ticked on the wizard's freeze page; null when that page was never loaded.</summary>
    public List<string>? FreezeProcesses { get; set; }
}
