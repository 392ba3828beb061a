/*
 * Record pairing a DDR4 die with its daily VDIMM and tRFC bounds.
 */
using lanneren.Core;

namespace lanneren.Services.BiosTune;

internal sealed record Ddr4Die(
    string Key, string Name, Ddr4Path Path, bool Sure,
    double VdimmDaily, int RfcNsLow, int RfcNsHigh);
