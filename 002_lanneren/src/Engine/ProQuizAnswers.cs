using System.Collections.Generic;

namespace lanneren.Engine;

/// <summary>
/// Holds quiz state; the fields are private with no members shown that read or write them.
/// </summary>
public sealed partial class ProQuizAnswers
{
    private List<string> _answers = new();
    private bool _choice1, _choice2, _choice3, _choice4, _choice5, _choice6, _choice7, _choice8, _choice9;
    private List<string> _seedIds = new();
}
