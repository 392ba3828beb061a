/*
 * Declares the Win32 callback delegates and plain point, rectangle and move structs used by the
 * HUD, and runs the overlay's manual hold toggle. ApplyManualHoldAsync runs the optimizer first if
 * a hold is wanted while it is off, then sets the hold. FinishManualHoldAsync serialises those
 * calls and replays them with the latest _holdWant. Both hand HUD measure or refresh work to the
 * UI dispatcher.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using lanneren.Core.Compat;

namespace lanneren.Services
{
    public static partial class OverlayHudService
    {
        delegate bool EnumWindowsProc(nint hwnd, nint lParam);

        delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        struct HoverPoint
        {
            public int X;
            public int Y;
        }

        enum PinResizeKind
        {
            None = 0,
            Corner = 1,
            Width = 2,
            Height = 3,
        }

        struct StagedMove
        {
            public nint Hwnd;
            public int X;
            public int Y;
        }

        struct WinRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // Apply/cleanup of a manual (overlay-triggered) hold. State write goes through
        // App.Current.optimizeProApp.SetManualHold. Holds _holdApply for the whole optimizer
        // await so a concurrent caller cannot interleave.
        public static async Task<bool> ApplyManualHoldAsync(bool want)
        {
            // A concurrent call gets false at once and is not retried here; FinishManualHoldAsync
            // provides the rerun.
            if (Interlocked.CompareExchange(ref _holdApply, 1, 0) != 0) return false;
            bool ok = false;
            try
            {
                var app = Microsoft.UI.Xaml.Application.Current as App;
                if (app == null || !IsPro()) return false;
                if (want && !app.optimizePro)
                {
                    // Any optimizer exception counts as failure, so the hold is never set on top
                    // of a failed run.
                    try { await OptimizeRunner.OptimizePro_Run(true).ConfigureAwait(false); } catch { return false; }
                }
                app = Microsoft.UI.Xaml.Application.Current as App;
                // With no optimizeProApp, a release counts as success because nothing is held,
                // while an engage fails.
                if (app?.optimizeProApp == null) return !want;
                if (want && !app.optimizePro) return false;
                return ok = app.optimizeProApp.SetManualHold(want);
            }
            finally
            {
                Interlocked.Exchange(ref _holdApply, 0);
                // A measure is scheduled after a successful engage or after any release, even one
                // that returned false.
                if (ok || !want)
                {
                    if (UiDispatcher.TryCheckAccess()) ScheduleMeasure();
                    else UiDispatcher.Enqueue(ScheduleMeasure, null);
                }
            }
        }

        public static async Task FinishManualHoldAsync()
        {
            // An overlapping caller only flags a rerun, so the running loop reapplies with the
            // newest _holdWant.
            if (Interlocked.CompareExchange(ref _finishGate, 1, 0) != 0) { _holdAgain = true; return; }
            try
            {
                do { _holdAgain = false; await ApplyManualHoldAsync(_holdWant).ConfigureAwait(false); }
                while (_holdAgain);
            }
            finally
            {
                Interlocked.Exchange(ref _finishGate, 0);
                // A caller can set _holdAgain after the loop's last check but before the gate
                // opens; rearming covers that request.
                if (_holdAgain) ArmHoldAgain();
                else
                {
                    ManualHoldPending = false;
                    ArmBadgeFlash();
                    if (UiDispatcher.TryCheckAccess()) ScheduleHoldRefresh();
                    else UiDispatcher.Enqueue(ScheduleHoldRefresh, null);
                }
            }
        }
    }
}
