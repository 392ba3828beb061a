namespace lanneren.Services.BiosTune;

/// <summary>
/// Shared UI pieces of the BIOS tune pages, imported with "using static" by the guide's summary
/// part. The summary's helpers (cards, buttons, banners) live in the guide itself, so nothing here
/// is called yet.
/// </summary>
internal static class BiosTuneUi
{
}
