namespace lanneren.Services;

/// <summary>The seek runner's choice rule: the measured samples per row, the noise band from the
/// baseline readings and the judgement of a row against its reference.</summary>
internal static partial class ProSeekRunner
{
    /// <summary>A reference that drifted more than this between its two readings is measured again.</summary>
    private const double DriftMax = 0.02;

    // Successful samples per row id, in the order they were taken.
    private static readonly Dictionary<string, List<(double Avg, double Low)>> _samples = new(StringComparer.Ordinal);
    // Noise band of the average and of the 1% low (fractions), from the baseline readings.
    private static double _noise = 0.01, _lowNoise = 0.05;
    // The 1% low drift of the current group's reference pair.
    private static double _groupLowDrift;

    /// <summary>A copy of the row, read under Gate.</summary>
    private static SeekRow Get(List<SeekRow> rows, string id)
    {
        lock (Gate) return rows.First(r => r.Id == id).Copy();
    }

    /// <summary>The latest successful sample of the row; zeros when there is none.</summary>
    private static (double Avg, double Low) Last(string id)
    {
        lock (Gate) return _samples.TryGetValue(id, out var buf) && buf.Count > 0 ? buf[^1] : default;
    }

    /// <summary>Mean of two readings; a reading without frames is left out.</summary>
    private static (double Avg, double Low) Mean((double Avg, double Low) a, (double Avg, double Low) b)
    {
        if (a.Avg <= 0) return b;
        if (b.Avg <= 0) return a;
        return ((a.Avg + b.Avg) / 2, a.Low > 0 && b.Low > 0 ? (a.Low + b.Low) / 2 : Math.Max(a.Low, b.Low));
    }

    /// <summary>Gap of the two averages relative to their mean; 0 when either has no frames.</summary>
    private static double Drift((double Avg, double Low) a, (double Avg, double Low) b) =>
        a.Avg > 0 && b.Avg > 0 ? Math.Abs(a.Avg - b.Avg) / ((a.Avg + b.Avg) / 2) : 0;

    /// <summary>The same gap for the 1% lows.</summary>
    private static double LowDrift((double Avg, double Low) a, (double Avg, double Low) b) =>
        a.Low > 0 && b.Low > 0 ? Math.Abs(a.Low - b.Low) / ((a.Low + b.Low) / 2) : 0;

    /// <summary>A measured reference row from a reading; a reading without frames gives a failed row.</summary>
    private static SeekRow RefOf((double Avg, double Low) p) =>
        new() { Id = "ref", State = p.Avg > 0 ? SeekState.Done : SeekState.Skipped, Avg = p.Avg, Low = p.Low };

    /// <summary>The noise band from the two baseline readings: how far the result moves by itself.
    /// The band never goes under 0.4% of the average and 3% of the 1% low.</summary>
    private static void SetNoise(List<SeekRow> rows, (double Avg, double Low) a, (double Avg, double Low) b)
    {
        lock (Gate)
        {
            _noise = Math.Max(0.004, Drift(a, b));
            _lowNoise = Math.Max(0.03, LowDrift(a, b));
            var r = rows.FirstOrDefault(x => x.Id == "base");
            if (r is not null) { r.Gate = _noise; r.LowTol = _lowNoise; }
            _view.Version++;
        }
    }

    /// <summary>Judges row <paramref name="id"/> against the reference reading: the row's gate is the
    /// noise band or the reference's own drift, whichever is larger. A row that beat its reference
    /// before and no longer does is marked dropped.</summary>
    internal static void Judge(List<SeekRow> rows, string id, string refId, (double Avg, double Low) reference, double drift)
    {
        lock (Gate)
        {
            var r = rows.FirstOrDefault(x => x.Id == id);
            if (r is null) return;
            bool wasWin = r.Gate > 0 && r.RefAvg > 0 && Beats(r, new SeekRow { State = SeekState.Done, Avg = r.RefAvg, Low = r.RefLow });
            r.RefId = refId; r.RefAvg = reference.Avg; r.RefLow = reference.Low;
            r.Gate = Math.Max(_noise, drift);
            r.LowTol = Math.Max(_lowNoise, _groupLowDrift);
            r.Dropped = wasWin && !Beats(r, RefOf(reference));
            _view.Version++;
        }
    }

    /// <summary>True when the measured row is faster than the reference: its average is above the
    /// reference by more than the row's gate without losing more 1% low than its tolerance, or its
    /// average holds within the gate while the 1% low rises by at least max(3%, twice the gate).</summary>
    internal static bool Beats(SeekRow row, SeekRow reference)
    {
        if (row.State != SeekState.Done || row.Avg <= 0 || reference.Avg <= 0) return false;
        double gate = row.Gate > 0 ? row.Gate : 0.004;
        double lowTol = row.LowTol > 0 ? row.LowTol : 0.03;
        double dAvg = row.Avg / reference.Avg - 1;
        double dLow = reference.Low > 0 && row.Low > 0 ? row.Low / reference.Low - 1 : 0;
        if (dAvg >= gate && dLow >= -lowTol) return true;
        return dAvg > -gate && dLow >= Math.Max(0.03, gate * 2);
    }

    /// <summary>Removes one sample of the row and shows the mean of the rest.</summary>
    private static void DropSample(List<SeekRow> rows, string id, int index)
    {
        lock (Gate)
        {
            if (!_samples.TryGetValue(id, out var buf) || index < 0 || index >= buf.Count) return;
            buf.RemoveAt(index);
            ShowMean(rows, id, buf);
        }
    }

    /// <summary>Forgets every sample of the row.</summary>
    private static void ClearSamples(List<SeekRow> rows, string id)
    {
        lock (Gate)
        {
            _samples.Remove(id);
            ShowMean(rows, id, new List<(double Avg, double Low)>());
        }
    }

    private static void ShowMean(List<SeekRow> rows, string id, List<(double Avg, double Low)> buf)
    {
        var r = rows.FirstOrDefault(x => x.Id == id);
        if (r is null) return;
        r.Samples = buf.Count;
        r.Avg = buf.Count > 0 ? buf.Average(x => x.Avg) : 0;
        r.Low = buf.Count > 0 ? buf.Average(x => x.Low) : 0;
        _view.Version++;
    }

    /// <summary>Mean of the readings of an alternating series; zeros when the list is empty.</summary>
    private static (double Avg, double Low) Oli(List<(double Avg, double Low)> list) =>
        list.Count == 0 ? default : (list.Average(x => x.Avg), list.Average(x => x.Low));

    /// <summary>Measurements one PRO group takes for <paramref name="options"/> rows: each row and
    /// the reference once more after them.</summary>
    private static int Alt(int options) => options + 1;
}
