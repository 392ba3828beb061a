using lanneren.Scripts.SystemOpt;

namespace lanneren.Services.Privacy;

/// <summary>
/// The scheduled-task half of the privacy pass (PRO "PrivacyTelemetryApp"): the Customer
/// Experience Improvement Program, compatibility appraiser and disk diagnostic data collector
/// tasks are disabled; a task that does not exist on this build is skipped.
/// </summary>
public static class PrivacySchedulerAndTelemetryTasks
{
    private static readonly string[] GroupOne =
    {
        @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser",
        @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
        @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
        @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
        @"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector",
    };

    public static void DisableTaskGroupOne()
    {
        int done = 0;
        foreach (var task in GroupOne)
            if (SysCmd.Run("schtasks.exe", "/Change /TN \"" + task + "\" /Disable", out _, 15000) == 0) done++;
        TweakSnapshot.Record("PrivacyTasks", "tasks=" + GroupOne.Length, "disabled=" + done);
    }
}
