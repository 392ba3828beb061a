// Keep-awake: refcounted SetThreadExecutionState. Holds the display and system awake,
// and restores normal sleep only after ALL holders release.
//
// SetThreadExecutionState is per-THREAD, and ES_CONTINUOUS persists on that thread
// after return. So the first Acquire starts a dedicated background thread that holds
// the state for the whole refcounted life. The last Release sets the gate; that thread
// then clears the flags on itself and exits.
using System.Runtime.InteropServices;

namespace lanneren.Services.Config;

internal static class KeepAwake
{
    private const uint EsContinuous = 0x8000_0000;
    private const uint EsSystemRequired = 0x0000_0001;
    private const uint EsDisplayRequired = 0x0000_0002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private static readonly object Gate = new();
    private static System.Threading.ManualResetEventSlim? _release;
    private static int _holders;

    /// <summary>
    /// Every Acquire must be paired with one Release, or sleep never returns.
    /// </summary>
    public static void Acquire()
    {
        lock (Gate)
        {
            if (_holders++ > 0) return; // someone already holds it; our background thread still owns the state
            _release = new(false);
            // Captured locally because Release nulls _release; each thread waits on its own event
            // even if a new cycle starts.
            var release = _release;
            new System.Threading.Thread(() =>
            {
                SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
                // Blocks until the last Release; the flags stay on this thread because
                // ES_CONTINUOUS persists after the call returns.
                release.Wait();
                // ES_CONTINUOUS alone clears the held flags before the thread exits, restoring
                // normal sleep.
                SetThreadExecutionState(EsContinuous);
            })
            { IsBackground = true, Name = "keep-awake" }.Start();
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            // An extra Release at zero is ignored, so the count never goes negative.
            if (_holders == 0 || --_holders > 0) return; // unbalanced release or someone else still holds it
            _release?.Set();
            _release = null;
        }
    }
}
