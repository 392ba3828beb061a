namespace lanneren.Services;

/// <summary>State of the custom app background: none chosen, shown, shown from the kept copy after
/// the original went missing, missing, or locked (no PRO).</summary>
public enum AppBackgroundStatus { Off, Applied, Restored, Missing, Locked }
