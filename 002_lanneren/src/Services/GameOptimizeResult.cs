/*
 * Result of a game optimization run: success and cancellation flags, whether a config existed, and
 * the run summary.
 */
namespace lanneren.Services
{
    public sealed class GameOptimizeResult
    {
        public bool Ok { get; init; }
        public bool PickCancelled { get; init; }
        public bool HasConfig { get; init; }
        public lanneren.Engine.GConfigRunSummary Summary { get; init; } = null!;
    }
}
