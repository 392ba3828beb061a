namespace lanneren.Services
{
    // The last hardware advice the Optimize System page worked out, kept for the process so a page
    // that opens later shows it at once instead of waiting for a new analysis.
    public static class LanneRenService
    {
        private static volatile lanneren.Engine.SystemOptimizeAdvice _systemOptimizeAdvice;

        public static lanneren.Engine.SystemOptimizeAdvice GetCachedSystemOptimizeAdvice() => _systemOptimizeAdvice;

        internal static void RememberSystemOptimizeAdvice(lanneren.Engine.SystemOptimizeAdvice advice)
        {
            if (advice != null) _systemOptimizeAdvice = advice;
        }
    }
}
