/*
 * Holds one freeze-catalog row: process name, a bullet-prefixed display text, and running and
 * recommended flags.
 */
namespace lanneren.Engine;

public sealed class ProFreezeCandidate
{
    public string ProcessName { get; set; } = null!;
    public string InlineOptimizableDot => $"● {ProcessName}";
    public bool Running { get; set; }
    public bool Recommended { get; set; }
}
