namespace lanneren.Services;

public static partial class OptimizeRunner
{
    /// <summary>
    /// The Polish label of a Basic step (the guardian's quarantine list shows them). A step is named
    /// by the option flag that gates it in OptimizeBasic_RunCore; the label is the one the run shows
    /// for it. An unknown id comes back as it is.
    /// </summary>
    public static string StepNamePl(string stepId) => stepId switch
    {
        "BasicSvcTelemetry" => "Optymalizacja telemetrii / diagnostyki",
        "BasicSvcLocation" => "Wyłączanie lokalizacji i usług klienta",
        "BasicSvcRemote" => "Zarządzane usługi (Netflix, Steam, Google, Discord…)",
        "BasicSvcNetwork" => "Wyłączanie usług sieciowych",
        "BasicSvcSearch" => "Zatrzymywanie Windows Search (+ Defrag)",
        "ChangePowerPlan" => "Plan zasilania",
        "MemoryCompression" => "Kompresja pamięci RAM",
        "CleanTempOnBasic" => "Czyszczenie plików tymczasowych",
        "BasicSvcReports" => "Wyłączanie raportów systemowych",
        _ => stepId ?? "",
    };
}
