namespace lanneren.Engine.Management
{
    public static partial class ProSessionRuntime
    {
        /// <summary>The running session's settings, else the app's current Pro settings.</summary>
        public static ProSettingsSnapshot CurrentOrApp()
            => Active ?? ProSettingsSnapshot.CaptureFromApp(Microsoft.UI.Xaml.Application.Current as App);
    }
}
