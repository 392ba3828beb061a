namespace lanneren.Engine.Windows;

public sealed partial class OptimizerProCriticalButton
{
    /// <summary>
    /// Arms the emergency stop at session start without showing it: the constructor has started
    /// the auto-close watch; the pill is put at its corner and stays hidden until ShowEmergency.
    /// </summary>
    public void Arm() => PositionBottomRight();
}
