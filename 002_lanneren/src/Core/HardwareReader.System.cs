namespace lanneren.Core
{
    public partial class HardwareReader
    {
        /// <summary>The hardware profile line of the last system advice ("" before any analysis).</summary>
        public static string ProfileLabel() => lanneren.Services.LanneRenService.GetCachedSystemOptimizeAdvice()?.ProfileLabel ?? "";
    }
}
