using System.Threading.Tasks;
using lanneren.Services;

namespace lanneren.Views;

// The cockpit's members its parts call that none of them holds (the built generation of the
// cleaning: the sessions the tray and the Tools page run too).
public sealed partial class HomeView
{
    /// <summary>The temp clean of the ticked folders (AppData, Windows, Prefetch), with its progress window.</summary>
    private Task RunTempCleanAsync() =>
        TempCleanSession.RunAsync(CleanTemp_AppData?.IsChecked == true, CleanTemp_Windows?.IsChecked == true,
            CleanTemp_Prefetch?.IsChecked == true, App.ResolveMainWindow());

    /// <summary>The shader cache clean of the ticked caches, with its progress window.</summary>
    private Task RunShaderCleanAsync() =>
        ShaderCacheSession.RunAsync(App.ResolveMainWindow(), ReadShaderCacheTargets());
}
