/*
 * Carries hardware-dump data: its configuration, the outcome of a send, a record of each sent dump
 * with its reward fields, and the user's consent state with version and time.
 */
using System;

namespace lanneren.Services.BiosTune.HwDump;

internal sealed record HwDumpConfig(bool Enabled, bool Wanted, string ConsentVer);

internal sealed record HwDumpSendResult(bool Ok, long Id, string? Error, int ImagesSent = 0);

internal sealed record HwDumpSent(long Id, DateTime Utc, string Platform,
    string Status, string? RewardCode, DateTime? RewardUntil, string? Reason);

internal sealed class HwDumpConsent
{
    public bool On { get; set; }
    public string Ver { get; set; } = "";
    public DateTime Utc { get; set; }
}
