/*
 * Reads an XInput gamepad on a background thread and publishes a filtered snapshot for the
 * overlay. SetHud and SetPreview feed Apply, which starts the polling thread when either flag is
 * on and stops it by clearing the shared thread reference. The loop checks that reference under
 * Gate before each poll and again before each store. Each pass, Poll picks a pad slot, Map applies
 * trigger and radial stick dead zones, and the result replaces the shared state, raising Changed
 * only when it differs. A missing XInput library or entry point disables polling for the rest of
 * the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace lanneren.Services
{
    // Gamepad input for the in-game overlay.
    //
    // Idle contract: no thread exists until HUD or preview asks, and the
    // poll parks while no pad answers.
    internal readonly record struct OverlayPadState(
        bool Connected,
        int Slot,
        ushort Buttons,
        byte LeftTrigger,
        byte RightTrigger,
        short LeftX,
        short LeftY,
        short RightX,
        short RightY)
    {
        // XInput button bits exactly as xinput1_4 reports them.
        public const ushort DpadUp = 0x0001, DpadDown = 0x0002, DpadLeft = 0x0004, DpadRight = 0x0008;
        public const ushort Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080;
        public const ushort LeftShoulder = 0x0100, RightShoulder = 0x0200;
        public const ushort A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;

        /// <summary>
        /// Slot -1 matches OverlayPadPrefs.SlotAuto; Poll copies this value with a concrete Slot
        /// when a fixed pad is chosen but silent.
        /// </summary>
        public static readonly OverlayPadState None = new OverlayPadState(false, -1, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>
        /// Tests with any-bit semantics: a mask of A | B reads true when either button is held.
        /// </summary>
        public bool Down(ushort button) => (Buttons & button) != 0;
    }

    internal static class OverlayPadListener
    {
        /// <summary>
        /// Field order and types must match the native XINPUT_GAMEPAD layout, because the native
        /// call fills it through the out parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XInputGamepad
        {
            public ushort Buttons;
            public byte LeftTrigger, RightTrigger;
            public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XInputState
        {
            public uint PacketNumber;
            public XInputGamepad Gamepad;
        }

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState(uint userIndex, out XInputState state);

        private const int PollMs = 8; // 125 Hz
        private const int ScanMs = 1000; // how often a sleeping pad is rechecked
        // XInput's recommended thumbstick dead zones.
        private const int LeftDeadZone = 7849, RightDeadZone = 8689;

        // Trigger values below this read as 0.
        private const int TriggerThreshold = 8;

        private const uint ErrorSuccess = 0;

        /// <summary>
        /// Gate guards _thread, _state and _dllMissing together; the volatile flags and _slot are
        /// read without it.
        /// </summary>
        private static readonly object Gate = new();
        private static Thread? _thread;
        private static volatile bool _hud;
        private static volatile bool _preview;
        /// <summary>
        /// Once set, Apply never starts a thread again.
        /// </summary>
        private static bool _dllMissing;
        private static volatile int _slot = OverlayPadPrefs.SlotAuto;
        private static OverlayPadState _state = OverlayPadState.None;

        /// <summary>
        /// Raised on the polling thread after the lock is released, so handlers can read State
        /// without deadlocking but run off the caller's thread.
        /// </summary>
        public static event Action? Changed;

        public static bool Running => _thread != null;

        public static int Slot
        {
            get => _slot;
            // Poll reads this value fresh each pass, so a change takes effect on the next poll.
            set => _slot = Math.Clamp(value, OverlayPadPrefs.SlotAuto, 3);
        }

        /// <summary>
        /// The lock keeps the multi-field struct from being read while the loop is half-way through
        /// writing it.
        /// </summary>
        public static OverlayPadState State { get { lock (Gate) return _state; } }

        public static void SetHud(bool on) { _hud = on; Apply(); }
        public static void SetPreview(bool on) { _preview = on; Apply(); }

        private static void Apply()
        {
            lock (Gate)
            {
                // Repeated calls with the same wish do nothing; switching off and then on quickly
                // starts a new thread while the old one may still be sleeping.
                bool want = (_hud || _preview) && !_dllMissing;
                if (want && _thread == null)
                {
                    _thread = new Thread(Loop) { IsBackground = true, Name = "SW overlay gamepad" };
                    _thread.Start();
                }
                else if (!want && _thread != null)
                {
                    _thread = null; // the loop sees this and returns
                    _state = OverlayPadState.None;
                }
            }
        }

        private static void Loop()
        {
            Thread me = Thread.CurrentThread;
            long nextScan = 0;
            int current = OverlayPadPrefs.SlotAuto;
            while (true)
            {
                // Identity rather than null is checked, so a thread orphaned by a quick off-on
                // cycle stops even though _thread is non-null again.
                lock (Gate) if (!ReferenceEquals(_thread, me)) return;
                OverlayPadState next;
                try
                {
                    next = Poll(ref current, ref nextScan);
                }
                catch (DllNotFoundException)
                {
                    // xinput1_4.dll missing on a bare box: stop for good
                    // rather than throwing every PollMs.
                    lock (Gate) { _dllMissing = true; _thread = null; _state = OverlayPadState.None; }
                    Changed?.Invoke();
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    lock (Gate) { _dllMissing = true; _thread = null; _state = OverlayPadState.None; }
                    Changed?.Invoke();
                    return;
                }
                bool moved;
                lock (Gate)
                {
                    // Checked again after the poll so a thread stopped mid-poll cannot overwrite
                    // the None state Apply just stored.
                    if (!ReferenceEquals(_thread, me)) return;
                    // Record struct equality compares every field, so any filtered button, trigger
                    // or stick change counts as movement.
                    moved = next != _state;
                    _state = next;
                }
                if (moved) Changed?.Invoke();
                // Without a pad the loop slows to 100 ms, and Poll's nextScan throttle further
                // limits XInput queries on silent slots to about one per ScanMs.
                Thread.Sleep(next.Connected ? PollMs : 100);
            }
        }

        private static OverlayPadState Poll(ref int current, ref long nextScan)
        {
            // Read once so a single pass uses one slot even if Slot changes meanwhile.
            int want = _slot;
            long now = Environment.TickCount64;

            if (want >= 0)
            {
                // The same one while it reports; a sleeping pad is rechecked
                // at ScanMs.
                if (current == want && !StateKnownConnected() && now < nextScan)
                    return OverlayPadState.None with { Slot = want };
                current = want;
                if (XInputGetState((uint)want, out var fixedPad) == ErrorSuccess)
                    return Map(want, fixedPad.Gamepad);
                nextScan = now + ScanMs;
                return OverlayPadState.None with { Slot = want };
            }

            // Auto mode keeps the last pad found, including one chosen earlier as a fixed slot,
            // for as long as it answers.
            if (current >= 0)
            {
                if (XInputGetState((uint)current, out var st) == ErrorSuccess)
                    return Map(current, st.Gamepad);
                current = OverlayPadPrefs.SlotAuto; // unplugged - rescan below
            }

            // Example: after a failed scan at tick 5000, passes before tick 6000 return None
            // without touching XInput.
            if (now < nextScan) return OverlayPadState.None;
            nextScan = now + ScanMs;
            // Slots are tried from 0 to 3 and the first that answers wins.
            for (uint i = 0; i < 4; i++)
            {
                if (XInputGetState(i, out var st) == ErrorSuccess)
                {
                    current = (int)i;
                    return Map(current, st.Gamepad);
                }
            }
            return OverlayPadState.None;
        }

        private static bool StateKnownConnected()
        {
            lock (Gate) return _state.Connected;
        }

        private static OverlayPadState Map(int slot, XInputGamepad pad)
        {
            var (lx, ly) = Dead(pad.ThumbLX, pad.ThumbLY, LeftDeadZone);
            var (rx, ry) = Dead(pad.ThumbRX, pad.ThumbRY, RightDeadZone);
            return new OverlayPadState(
                true,
                slot,
                pad.Buttons,
                pad.LeftTrigger < TriggerThreshold ? (byte)0 : pad.LeftTrigger,
                pad.RightTrigger < TriggerThreshold ? (byte)0 : pad.RightTrigger,
                lx, ly, rx, ry);
        }

        // Radial dead zone with the magnitude rescaled, so the stick reads 0
        // at rest and still reaches full deflection.
        private static (short x, short y) Dead(short x, short y, int zone)
        {
            // Computed in double so that squaring values near 32767 cannot overflow.
            double mag = Math.Sqrt((double)x * x + (double)y * y);
            if (mag <= zone) return (0, 0);
            // Example with the left zone 7849 and input (20000, 0): scale is (20000 - 7849) /
            // 24918 / 20000 * 32767, so x comes out near 15978. Any magnitude at or above 32767
            // maps to length 32767.
            double scale = (Math.Min(mag, 32767) - zone) / (32767 - zone) / mag * 32767;
            // The clamps keep rounding and the raw -32768 minimum inside a symmetric ±32767 range
            // before the cast to short.
            return ((short)Math.Clamp(x * scale, -32767d, 32767d), (short)Math.Clamp(y * scale, -32767d, 32767d));
        }
    }
}
