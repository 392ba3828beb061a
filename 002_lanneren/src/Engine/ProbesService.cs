namespace lanneren.Engine
{
    /// <summary>
    /// The program's own integrity probes ("PreProbesMain", "PreCheckExeVauIm" live options). Their
    /// code is not in the sources and is not recreated here; a probe that cannot run must not count
    /// as passed, so both refuse (throw). optimizePRO.ApplyOptionLiveCoreAsync reports the exception
    /// to CrashProbe with the key; nothing treats the probe as done. (Kept in lanneren.Engine: a
    /// lanneren.Engine.Services namespace would hide lanneren.Services from every Engine file.)
    /// </summary>
    internal static class ProbesService
    {
        public static void ProbesMain() =>
            throw new System.NotSupportedException("integrity probe is not available in this build");

        public static void CutTheCheck() =>
            throw new System.NotSupportedException("integrity check is not available in this build");
    }
}
