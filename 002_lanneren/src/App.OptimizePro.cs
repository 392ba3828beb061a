namespace lanneren;

// The app's PRO engine (null until a PRO page or a PRO switch creates it).
public partial class App
{
    public lanneren.Engine.optimizePRO? optimizeProApp;
}
