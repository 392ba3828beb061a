namespace lanneren.Services
{
    /// <summary>
    /// The games page's gate before config reads/writes: no second G-Config run while one runs,
    /// and the user's "do not warn again" choice (ConfigHolder.SuppressRisk).
    /// </summary>
    public static class RiskPolicy
    {
        public enum Mode
        {
            Read,
            Write,
        }

        public static bool SuppressRisk
        {
            get => lanneren.Core.ConfigHolder.SuppressRisk;
            set => lanneren.Core.ConfigHolder.SuppressRisk = value;
        }

        /// <summary>True while a G-Config run is in progress (ConfigProgressEngine.Start/Stop); the page then keeps its optimize button off.</summary>
        public static bool RunBlocked { get; set; }

        /// <summary>May the action go ahead: no read or write starts while a run is in progress.</summary>
        public static bool Confirm(Mode mode, string? gameName, object? owner, bool restorePointCreated) => !RunBlocked;

        /// <summary>
        /// The LOD bias writes go to the NVIDIA driver profile; they are blocked while a G-Config
        /// run is in progress (the page then shows its blocked notice).
        /// </summary>
        public static bool ShouldBlockForSkala() => RunBlocked;
    }

    /// <summary>The confirm before a config file of a game is written (skipped once the user chose "do not warn again").</summary>
    public static class ConfigRiskPolicy
    {
        public static async Task<bool> ConfirmConfigWriteAsync(string gameName, string targetPath, object? owner)
        {
            if (RiskPolicy.RunBlocked) return false;
            if (RiskPolicy.SuppressRisk) return true;
            bool pl = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
            var (confirmed, dontWarn) = await ModernMessageBox.ShowAsync(
                gameName,
                (pl ? "Zapisać zmiany w pliku configu gry?\n\n" : "Write the changes into the game's config file?\n\n") + targetPath,
                ModernDialogVariant.Warning,
                pl ? "Zapisz" : "Write",
                pl ? "Anuluj" : "Cancel",
                showRisk: true,
                riskMode: RiskPolicy.Mode.Write);
            if (dontWarn) RiskPolicy.SuppressRisk = true;
            return confirmed;
        }
    }

    /// <summary>The upsell after a paid feature was used in a trial: it opens the plans page (nothing is granted).</summary>
    public static class TrialUpsellWindow
    {
        public static void ShowAsUpgradeOnly(string source, GamesPaywallCounter? counter) => TrialUpsellService.OpenPurchase(source);
    }

    /// <summary>Counts the games page's paid config uses in a trial; true when the upsell is due.</summary>
    public sealed class GamesPaywallCounter
    {
        public bool RecordPaidConfig()
            => Microsoft.UI.Xaml.Application.Current is App { trialbool: true }
               && TrialUpsellService.RegisterOptimizeSuccessAndShouldShowUpsell();
    }
}
