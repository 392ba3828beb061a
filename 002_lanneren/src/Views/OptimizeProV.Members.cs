namespace lanneren.Views;

// The switch states OptimizeProV.OptionClicks's handlers keep between clicks (read back from the PRO store by
// ApplyPulledStateToToggles).
public sealed partial class OptimizeProV
{
    private bool _explorerReloadOnOff;
    private bool _kernelTImerOnOff;
}
