namespace lanneren.Scripts.SystemOpt
{
    /// <summary>The read side the Tools page shows for the space and heap tweaks.</summary>
    public static class WindowsTweaks
    {
        public static bool IsHibernationOn() => SpaceTweaks.HibernationOn();

        public static long HiberfilBytes() => SpaceTweaks.HiberBytes();

        /// <summary>True only when DISM reports reserved storage disabled.</summary>
        public static bool IsReservedStorageOff() => SpaceTweaks.ReservedStorageOn() == false;

        public static string[] FthListedApps() => FaultTolerantHeap.Listed();

        public static bool FthIsOff() => !FaultTolerantHeap.IsOn();
    }
}
