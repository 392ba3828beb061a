/*
 * Immutable record of one seek result, with nullable average and low values.
 */
namespace lanneren.Services;

using System;

internal sealed record SeekEntry(string Path, string Game, DateTime When,
    double? AvgPct, double? LowPct, bool Done);
