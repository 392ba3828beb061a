namespace lanneren.Engine
{
    /// <summary>
    /// The Optimize All quiz: which kernel anti-cheat games the user plays, whether Memory Integrity
    /// may be turned off, and the hardware advice the quiz showed.
    /// </summary>
    public sealed partial class SystemOptimizeQuizAnswers
    {
        public bool PlaysFaceit { get => firstAnswer; set => firstAnswer = value; }
        public bool PlaysValorant { get => secondAnswer; set => secondAnswer = value; }
        public bool PlaysOtherKernelAc { get => thirdAnswer; set => thirdAnswer = value; }
        public bool AllowVbsDisable { get => fourthAnswer; set => fourthAnswer = value; }
        public SystemOptimizeAdvice Hardware { get => advice; set => advice = value; }
    }
}
