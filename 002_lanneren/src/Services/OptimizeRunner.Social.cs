namespace lanneren.Services;

// The synchronous form the login window and the start-up pipeline call.
public static partial class OptimizeRunner
{
    /// <summary>Starts StopIfLicenseNotProAsync without waiting for it (it guards itself against a second stop).</summary>
    public static void StopIfLicenseNotPro() => _ = StopIfLicenseNotProAsync();
}
