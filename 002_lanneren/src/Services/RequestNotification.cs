/*
 * Immutable record holding one request notification's fields, timestamp and read flag.
 */
using System;

namespace lanneren.Services;

internal sealed record RequestNotification(
    int      Id,
    int      RequestId,
    string   Kind,
    string   Actor,
    string   Extra,
    string   Title,
    DateTime CreatedUtc,
    bool     Read);
