namespace lanneren.Services.BiosTune;

/// <summary>One labeled spot at a navigated firmware setup screen.
/// <see cref="Note"/> carries caveats about the spot. <see cref="Sure"/> tells whether
/// the spot has been verified.</summary>
internal sealed record BiosMenuSpot(string Path, string Name, bool surePath, string Note = "")
{
    public bool Sure => surePath;
}
