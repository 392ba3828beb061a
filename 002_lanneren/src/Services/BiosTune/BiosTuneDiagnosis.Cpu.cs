using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lanneren.Core;

namespace lanneren.Services.BiosTune;

internal sealed partial class BiosTuneDiagnosis
{
    /// <summary>
    /// Stage 1 (safe CPU base) on the AMD stage strip. It stays to do until the CPU test confirms
    /// it, with the stage's 15-minute test (as BiosTuneRules' CpuBase plans it); the note gives the
    /// Curve Optimizer margins read (strongest..weakest), or the stage's targets when none was read.
    /// </summary>
    public static BiosTuneStep CpuBaseStep(AmdPboSnapshot pbo)
    {
        List<int> co = pbo?.Curve?.Where(c => c.Steps.HasValue).Select(c => c.Steps.Value).ToList() ?? new List<int>();
        string note = co.Count == 0 ? "CO -10 / -15"
            : "CO " + co.Min().ToString(CultureInfo.InvariantCulture)
              + (co.Min() != co.Max() ? ".." + co.Max().ToString(CultureInfo.InvariantCulture) : "");
        return new BiosTuneStep { Number = BiosTuneStage.CpuBase, TestMinutes = 15, State = BiosTuneStepState.Todo, Note = note };
    }
}
