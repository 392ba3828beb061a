namespace lanneren.Engine;

/// <summary>The answers the PRO wizard reads and the profile seeding and tuning use.</summary>
public sealed partial class ProQuizAnswers
{
    /// <summary>Ids of the recommended seed profiles picked (rec_cs2, rec_valorant ...).</summary>
    public List<string> SelectedSeedIds => _seedIds;

    public bool PlaysFaceit { get => _choice1; set => _choice1 = value; }
    public bool WantSuspend { get => _choice2; set => _choice2 = value; }
    public bool WantAffinity { get => _choice3; set => _choice3 = value; }
    public bool WantKernelTimer { get => _choice4; set => _choice4 = value; }
    public bool WantRam { get => _choice5; set => _choice5 = value; }
    public bool WantGamePriority { get => _choice6; set => _choice6 = value; }
    public bool WantMmcss { get => _choice7; set => _choice7 = value; }
    public bool WantFocusAssist { get => _choice8; set => _choice8 = value; }
    public bool WantExplorerKill { get => _choice9; set => _choice9 = value; }

    /// <summary>A kernel anti-cheat game is played (FACEIT, or the Valorant seed is picked).</summary>
    public bool CompetitiveAc =>
        PlaysFaceit || _seedIds.Exists(id => string.Equals(id, "rec_valorant", StringComparison.OrdinalIgnoreCase));
}
