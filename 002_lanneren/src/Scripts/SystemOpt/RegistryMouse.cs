namespace lanneren.Scripts.SystemOpt;

/// <summary>Where the mouse step reads and writes: the user's mouse settings and the marker
/// value (the applied curve's name, or MarkerOff) under Software\LanneRen.</summary>
internal static class RegistryMouse
{
    public const string MouseKeyRef = @"Control Panel\Mouse";
    public const string MarkerKeyPath = @"Software\LanneRen";
    public const string MarkerValueName = "MouseOptimize";
    public const string MarkerOff = "0";
}
