namespace lanneren.Core;

/// <summary>
/// One adjustable display-adapter registry setting on the GPU tab — an integer with a
/// default and a safe range, stepped by <see cref="Step"/> and shown with a unit.
/// </summary>
internal sealed record GpuKnob(
    string Id,
    string LabelKey,
    string HintKey,
    int Min,
    int Max,
    int Step,
    int Value,
    int Default,
    string Unit,
    bool Signed);
