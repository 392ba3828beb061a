using System.Diagnostics;

namespace lanneren.Engine
{
    /// <summary>The single switches the PRO session and the seek runner flip while a game runs.</summary>
    public static partial class ProSessionEnhancements
    {
        public static bool FocusAssistApplied
        {
            get { lock (Sync) return _focusApplied; }
        }

        /// <summary>Focus Assist on (toasts suppressed) or back to the saved state.</summary>
        public static void SetFocus(bool on)
        {
            if (on) ApplySessionEnter_FocusOnly(); else RestoreSessionExit_FocusOnly();
        }

        /// <summary>Sets the game's priority class; Normal puts the saved class back. False when the
        /// game is not running.</summary>
        public static bool TrySetProcessPriority(string gameExe, ProcessPriorityClass priority)
        {
            lock (Sync)
            {
                if (priority == ProcessPriorityClass.Normal && _priorityApplied) RestoreGamePriorityInternal();
                else ApplyGamePriorityInternal(gameExe, priority);
                return priority == ProcessPriorityClass.Normal || _priorityApplied;
            }
        }

        /// <summary>"High", "AboveNormal", ... to the class; an unknown or empty level is Normal.</summary>
        public static ProcessPriorityClass ParsePriorityLevel(string? level) =>
            Enum.TryParse<ProcessPriorityClass>(level?.Trim(), true, out var p) && Enum.IsDefined(p) ? p : ProcessPriorityClass.Normal;
    }
}
