namespace lanneren.Engine.Management;

public sealed partial class ProSettingsSnapshot
{
    /// <summary>
    /// Puts this profile's settings into the app. For the default profile (<paramref name="isDefault"/>,
    /// callers also name it <paramref name="persist"/>) they are also saved as the app's settings and
    /// lists (ApplyTo4); a custom profile changes the running app and puts its lists where the engine
    /// reads them, so the saved default settings stay.
    /// </summary>
    public void ApplyToApp(App app, bool isDefault = false, bool persist = false)
    {
        if (app == null) return;
        if (isDefault || persist)
        {
            ApplyTo4(app);
            return;
        }
        // A custom profile hands the app copies of its lists, so the snapshot stays as it is.
        SetAppFields(app);
        WriteVaultLists();
        app.suspend = CloneNames(SuspendProcesses);
        app.kill = CloneNames(KillProcesses);
        app.WindowedGameProcesses = CloneNames(WindowedGameProcesses);
        app.exclude_processessss = CloneNames(ExcludeProcesses);
        app.kernel_timer_skip_processessss = CloneNames(KernelTimerSkipProcesses);
        app.RamCleanSkipProcesses = CloneNames(RamCleanSkipProcesses);
        app.GamePriorityExcludeProcesses = CloneNames(GamePriorityExcludeProcesses);
        app.AffinityExcludeProcesses = CloneNames(AffinityExcludeProcesses);
        app.CatalogSuspendSkipProcesses = CloneNames(CatalogSuspendSkipProcesses);
        app.CatalogKillSkipProcesses = CloneNames(CatalogKillSkipProcesses);
        app.CatalogExcludeSkipProcesses = CloneNames(CatalogExcludeSkipProcesses);
        app.CatalogRamSkipProcesses = CloneNames(CatalogRamSkipProcesses);
    }
}
