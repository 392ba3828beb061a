namespace lanneren.Views
{
    using System.Threading.Tasks;
    using lanneren.Engine;

    public sealed partial class OptimizeSystem : Microsoft.UI.Xaml.Controls.UserControl, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private async void ApplyLicenseGateAndWarm()
        {
            ApplyLicenseGateUi();
            if (_isProLicense)
                await WarmSystemViewAsync().ConfigureAwait(true);
        }

        private async Task WarmSystemViewAsync()
        {
            if (_systemViewWarmed)
                return;
            // Stays on the UI thread for the UI updates that follow.
            await UpdateAllDataFromSystem().ConfigureAwait(true);
            await RefreshHardwareRecommendationsAsync().ConfigureAwait(true);
            ApplyRegistryAvailabilityUi();
            await LoadDisplayGpuCardsAsync().ConfigureAwait(true);
            // Set only after every step finishes; if one throws, the next call reloads everything.
            _systemViewWarmed = true;
        }

        private async void StartTrialAndWarm()
        {
            try
            {
                await new Functions().BTNTrial().ConfigureAwait(true);
            }
            catch { }

            // Runs whether or not the trial call failed.
            ApplyLicenseGateUi();
            if (_isProLicense)
                await WarmSystemViewAsync().ConfigureAwait(true);
        }
    }
}
