/*
 * Plain data holders for a measuring run, with no logic beyond one copy helper. SeekView carries
 * the run's progress, phase text, before and after frame figures and suspend results, and keeps
 * lists of SeekRow results and SeekPick choices. Rows and picks are filled and read elsewhere.
 */
namespace lanneren.Services;

/// <summary>One measured group's row.</summary>
internal sealed class SeekRow
{
    /// <summary>
    /// Every string field starts empty rather than null. Since all other fields are value types,
    /// the shallow Copy below shares nothing that can change in place.
    /// </summary>
    public string Id = "", Group = "", Title = "", Detail = "", Limits = "", RefId = "";
    public int State;
    public double Avg, Low, RefAvg, RefLow;
    public double Gate;
    public double LowTol;
    public int Samples;
    public bool Dropped;
    public int Check;
    public bool IsRef;
    public string Warn = "";
    public string CheckWhy = "";
    public long CoreGame, CoreBg;
    /// <summary>A shallow copy of the row.</summary>
    public SeekRow Copy() => (SeekRow)MemberwiseClone();
}

/// <summary>One picked option kept for the result.</summary>
internal sealed class SeekPick
{
    public string Id = "", Group = "", Title = "";
    public double Gain;
}

internal sealed class SeekView
{
    public bool Running;
    public double StepFrac;
    public double Progress;
    public double Fps;
    public double Low;
    public bool Waiting;
    public int SecLeft;
    public int Version;
    public bool PlanWins;
    public bool ProTested;
    public bool BeforeIsPro;
    public bool BeforeAtEnd;
    public bool FromZero;
    public double BeforeAvg, BeforeLow, AfterAvg, AfterLow;
    public bool Check;
    public double SuspendAvg, SuspendLow;
    public int SuspendGate;
    public bool SuspendReady;
    /// <summary>
    /// Each SeekView gets its own empty lists, so two views never share one.
    /// </summary>
    public System.Collections.Generic.List<string> SuspendChosen = new();
    public System.Collections.Generic.List<string> SuspendSeen = new();
    /// <summary>
    /// Starts at -1, which no list position can be, until an index is set.
    /// </summary>
    public int Index = -1;
    public string Alert = "";
    public string Phase = "idle";
    public string Note = "";
    public string Game = "";
    public string Applied = "";
    public System.Collections.Generic.List<SeekRow> Rows = new();
    public System.Collections.Generic.List<SeekPick> Picks = new();
}
