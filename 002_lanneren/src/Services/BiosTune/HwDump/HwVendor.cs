namespace lanneren.Services.BiosTune.HwDump;

/// <summary>CPU maker from the CPUID vendor string.</summary>
internal enum HwVendor { Other, Amd, Intel }
