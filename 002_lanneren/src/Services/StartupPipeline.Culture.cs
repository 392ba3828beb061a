using Microsoft.UI.Xaml;
using lanneren.Core;

namespace lanneren.Services;

// StartupPipeline's culture step, in its own file: the app's windows (AppWindowBase) call it, and
// they build before the rest of the startup sequence does.
public static partial class StartupPipeline
{
    public static void ApplyCulture()
    {
        if (Application.Current is not App app) return;
        AppLanguage.Apply(app);
    }
}
