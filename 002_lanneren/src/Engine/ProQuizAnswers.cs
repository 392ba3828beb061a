/*
 * Holds quiz state: recorded answers, seed ids, and one private flag per feature choice.
 */
using System.Collections.Generic;

namespace lanneren.Engine;

public sealed partial class ProQuizAnswers
{
    private List<string> _answers = new();
    private bool _playsFaceit, _wantSuspend, _wantAffinity, _wantKernelTimer, _wantRam, _wantGamePriority, _wantMmcss, _wantFocusAssist, _wantExplorerKill;
    private List<string> _seedIds = new();
}
