namespace lanneren.Engine
{
    public static partial class ProSessionEnhancements
    {
        /// <summary>Session exit: Focus Assist, the game's priority and the MMCSS games profile back as they were.</summary>
        public static void RestoreAfterSession()
        {
            RestoreSessionExit_FocusOnly();
            RestoreSessionExit_PriorityOnly();
            RestoreSessionExit_MmcssOnly();
        }
    }
}
