namespace lanneren.Engine.Management
{
    public static partial class ProSettingsProfileStore
    {
        /// <summary>After settings changed in the app, the default profile takes them over.</summary>
        public static void SyncDefaultFromApp(App currentApp)
        {
            if (currentApp == null) return;
            CaptureDefaultFromApp(currentApp);
        }
    }
}
