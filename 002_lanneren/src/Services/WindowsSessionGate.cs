/*
 * Watches Windows session switches and reports "quiet" while the session is locked and for four
 * seconds after an unlock. EnsureHooked must run before IsQuiet means anything. The handler writes
 * the flags and readers use Volatile, so any thread may poll.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace lanneren.Services;

// Reports "quiet" while the session is locked and for a short while after unlock.
internal static class WindowsSessionGate
{
	private const int QuietAfterUnlockMs = 4000;

	private static int _hooked;
	private static int _locked;
	private static int _quietUntilTick;

	public static void EnsureHooked()
	{
		// Only the first caller sees 0, so concurrent or repeated calls subscribe once.
		if (Interlocked.Exchange(ref _hooked, 1) != 0)
			return;

		// Subscribe without a synchronization context, so the events are not marshalled to it.
		var context = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(null);
		try
		{
			SystemEvents.SessionSwitch += OnSessionSwitch;
		}
		finally
		{
			SynchronizationContext.SetSynchronizationContext(context);
		}
	}

	public static bool IsQuiet
	{
		get
		{
			if (Volatile.Read(ref _locked) != 0)
				return true;
			int until = Volatile.Read(ref _quietUntilTick);
			if (until == 0)
				return false;
			// Unchecked int subtraction stays correct across a TickCount wrap: until 5000 at tick
			// 2000 leaves 3000, so quiet.
			int remaining = until - Environment.TickCount;
			if (remaining > 0)
				return remaining <= QuietAfterUnlockMs;
			return false;
		}
	}

	private static void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
	{
		if (e.Reason == SessionSwitchReason.SessionLock)
		{
			Volatile.Write(ref _locked, 1);
			return;
		}
		if (e.Reason != SessionSwitchReason.SessionUnlock)
			return;
		Volatile.Write(ref _locked, 0);
		Volatile.Write(ref _quietUntilTick, Environment.TickCount + QuietAfterUnlockMs);
	}
}
