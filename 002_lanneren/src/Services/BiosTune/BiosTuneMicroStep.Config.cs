using System.Text.Json.Serialization;

namespace lanneren.Services.BiosTune;

internal sealed partial class BiosTuneMicroStep
{
    /// <summary>The change this micro-step is about: the first one that differs from the current value.</summary>
    [JsonIgnore] public BiosTuneChange? Target => Changes.FirstOrDefault(c => !c.Same);
}
