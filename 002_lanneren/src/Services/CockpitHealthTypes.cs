using System.Collections.Generic;

namespace lanneren.Services;

/// <summary>A game the cockpit found installed: catalog id and display name.</summary>
public sealed record CockpitFoundGame(string Id, string Name);

public enum CockpitHealthActionKind
{
    Basic,
    Pro,
    System,
    Temp,
    Shader,
    Games,
}

/// <summary>One suggested row of the cockpit health report.</summary>
public sealed class CockpitHealthAction
{
    public CockpitHealthActionKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Label { get; set; } = "";
    public string Why { get; set; } = "";
    public string? GameId { get; set; }
    public string? GameName { get; set; }
    public bool RequiresPro { get; set; }
    public bool DefaultChecked { get; set; }
}

/// <summary>Score, headline and suggested rows built by CockpitHealthService.Build.</summary>
public sealed class CockpitHealthReport
{
    public int Score { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public IReadOnlyList<CockpitHealthAction> Actions { get; set; } = new List<CockpitHealthAction>();
}

/// <summary>State of one row in the shell's health-run list. The shell names the failed state Fail,
/// the home view Failed: both are the same state.</summary>
public enum CockpitHealthRunState
{
    Pending,
    Running,
    Done,
    Fail,
    Failed = Fail,
    Skipped,
}
