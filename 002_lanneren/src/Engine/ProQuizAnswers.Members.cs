namespace lanneren.Engine;

/// <summary>The answers the PRO wizard reads and the profile seeding and tuning use.</summary>
public sealed partial class ProQuizAnswers
{
    /// <summary>Ids of the recommended seed profiles picked (rec_cs2, rec_valorant ...).</summary>
    public List<string> SelectedSeedIds => _seedIds;

    public bool PlaysFaceit { get => _playsFaceit; set => _playsFaceit = value; }
    public bool WantSuspend { get => _wantSuspend; set => _wantSuspend = value; }
    public bool WantAffinity { get => _wantAffinity; set => _wantAffinity = value; }
    public bool WantKernelTimer { get => _wantKernelTimer; set => _wantKernelTimer = value; }
    public bool WantRam { get => _wantRam; set => _wantRam = value; }
    public bool WantGamePriority { get => _wantGamePriority; set => _wantGamePriority = value; }
    public bool WantMmcss { get => _wantMmcss; set => _wantMmcss = value; }
    public bool WantFocusAssist { get => _wantFocusAssist; set => _wantFocusAssist = value; }
    public bool WantExplorerKill { get => _wantExplorerKill; set => _wantExplorerKill = value; }

    /// <summary>A kernel anti-cheat game is played (FACEIT, or the Valorant seed is picked).</summary>
    public bool CompetitiveAc =>
        PlaysFaceit || _seedIds.Exists(id => string.Equals(id, "rec_valorant", StringComparison.OrdinalIgnoreCase));
}
