namespace lanneren.Engine.Management
{
    /// <summary>
    /// The one-click run's record of which optional steps it left on: the flags that have a place
    /// in the SystemOpti vault's desired state are written there (intent and Windows build stay as
    /// they are); the game-specific and menu/start flags and the app version have none and are
    /// not kept. Nothing is written before the vault is initialized.
    /// </summary>
    public static class SystemOptiVaultWriter
    {
        public static void Save(bool optimizeAll, bool mouseOptimize, bool keyboardOptimize, bool explorerOptimize, bool hags,
            bool fullscreenOpti, bool cs2Opti, bool valorantOpti, bool rustOpti, bool vbsDisable, bool usbSelectiveSuspend,
            bool recallSnapshots, bool widgetsNews, bool copilotTaskbar, bool searchHighlights, bool menuShowDelay,
            bool startRecommendations, bool deliveryOpti, bool mouseExtrasSaved, bool explorerOptionsSaved, string sourceVersion)
        {
            if (!SystemOptiVault.IsInitialized) return;
            var d = SystemOptiVault.GetDesired();
            d.MouseOptimize = mouseOptimize;
            d.KeyboardOptimize = keyboardOptimize;
            d.ExplorerOptimize = explorerOptimize;
            d.Hags = hags;
            d.VbsDisable = vbsDisable;
            d.UsbSelectiveSuspend = usbSelectiveSuspend;
            d.RecallOff = recallSnapshots;
            d.WidgetsOff = widgetsNews;
            d.CopilotButtonOff = copilotTaskbar;
            d.SearchHighlightsOff = searchHighlights;
            d.DeliveryOptOff = deliveryOpti;
            d.MouseExtrasSaved = mouseExtrasSaved;
            d.ExplorerExtrasSaved = explorerOptionsSaved;
            SystemOptiVault.SaveDesired(d, SystemOptiVault.HasIntent, SystemOptiVault.WindowsBuild);
        }
    }
}
