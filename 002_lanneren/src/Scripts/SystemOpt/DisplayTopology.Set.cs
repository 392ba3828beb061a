namespace lanneren.Scripts.SystemOpt;

internal static partial class DisplayTopology
{
    /// <summary>Applies a supplied path/mode set as it stands; saves it to the database when asked.</summary>
    private static int Set(PATH[] paths, MODE[] modes, bool save) =>
        SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes,
            SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | (save ? SDC_SAVE_TO_DATABASE : 0));

    /// <summary>
    /// Applies a supplied set and saves it; when the driver rejects it as given, retries letting it
    /// adjust modes, then path order. Returns the last SetDisplayConfig code (0 = done).
    /// </summary>
    private static int SetWithFallbacks(PATH[] paths, MODE[] modes)
    {
        uint basic = SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_SAVE_TO_DATABASE;
        int rc = 0;
        foreach (uint extra in new[] { 0u, SDC_ALLOW_CHANGES, SDC_ALLOW_CHANGES | SDC_ALLOW_PATH_ORDER_CHANGES })
        {
            rc = Validate(paths, modes, basic | extra);
            if (rc != 0) continue;
            rc = SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, SDC_APPLY | basic | extra);
            if (rc == 0) return 0;
        }
        return rc;
    }
}
