using System;
using System.Collections.Generic;

namespace lanneren.Core;

/// <summary>
/// One driver-settings operation per card at a time (the boot test, a profile delete): a claim is
/// held until it is disposed, and a second claim on the same key gets null meanwhile.
/// </summary>
internal static class GpuOperationLocks
{
    private static readonly HashSet<string> Held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The bench slot of the card.</summary>
    public static string Bench(string? gpu) => "bench:" + (gpu ?? "").Trim();

    /// <summary>The claim, or null while another holds the key.</summary>
    public static IDisposable? TryClaim(string key)
    {
        lock (Held)
            return Held.Add(key) ? new Claim(key) : null;
    }

    private sealed class Claim(string key) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            lock (Held)
            {
                if (_done) return;
                _done = true;
                Held.Remove(key);
            }
        }
    }
}
