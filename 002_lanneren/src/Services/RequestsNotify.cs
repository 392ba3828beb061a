/*
 * Keeps static state for request notifications: a change event, the published list of items, four
 * fixed time intervals, one timer, and counters and flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using lanneren.Models;

namespace lanneren.Services;

internal static partial class RequestsNotify
{
    public static event Action? Changed;

    /// <summary>
    /// Only this class can replace the list; outside code can only read it.
    /// </summary>
    public static IReadOnlyList<RequestNotification> Items { get; private set; }

    static readonly TimeSpan VisibleEvery;
    static readonly TimeSpan TrayEvery;
    static readonly TimeSpan InGameRecheck;
    static readonly TimeSpan FreshEnough;
    static System.Threading.Timer? _timer;
    static int _running;
    static DateTime _lastListUtc;
    static int _epoch;
    static bool _primed;
    static string? _account;
}
