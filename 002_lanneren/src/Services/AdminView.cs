/*
 * Declares the static state this partial class shares: a Changed event, a lock object, and cached
 * check results.
 */
using System;

namespace lanneren.Services;

internal static partial class AdminView
{
    internal static event Action Changed;
    static bool _flag;
    static readonly object Gate = new();
    /// <summary>
    /// Being nullable, _preview can hold null as a state distinct from a cached true or false.
    /// </summary>
    static bool? _preview; static DateTime _lastCheckUtc;
    static readonly TimeSpan RetryAfterFail;
    static bool _answered; static int _checking, _epoch;
    static string _checkedAccount;
}
