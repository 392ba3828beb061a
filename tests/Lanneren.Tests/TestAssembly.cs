// The app keeps its stores (UserDataVault, settings, licence state) in static state: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lanneren.Tests
{
    internal static class OffWindowsWinRt
    {
        // Off Windows the WinRT runtime's module object (made at the first WinRT call, e.g. Application.Current)
        // fails in its constructor for want of COM, and its finalizer then throws on the finalizer thread and
        // ends the test host at a random moment. The module is set to an object whose finalizer never runs;
        // WinRT calls still fail inside the app's code as they did.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepFinalizerOff()
        {
            if (OperatingSystem.IsWindows()) return;
            var type = Type.GetType("WinRT.WinRTModule, WinRT.Runtime", throwOnError: true)!;
            var module = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            GC.SuppressFinalize(module);
            type.GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, module);
        }
    }
}
