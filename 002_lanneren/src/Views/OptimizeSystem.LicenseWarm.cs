/*
 * Reapplies the license gate and warms the system view only when the Pro flag is set; the trial
 * path requests a trial first.
 */
namespace lanneren.Views
{
    using System.Threading.Tasks;
    using lanneren.Engine;

    public sealed partial class OptimizeSystem : Microsoft.UI.Xaml.Controls.UserControl
    {
        private async void ApplyLicenseGateAndWarm()
        {
            ApplyLicenseGateUi();
            if (_isProLicense)
                await WarmSystemViewAsync().ConfigureAwait(true);
        }

        private async void StartTrialAndWarm()
        {
            try
            {
                await new Functions().BTNTrial().ConfigureAwait(true);
            }
            catch { }

            // Runs even when the trial call throws, so the UI reflects whatever license state
            // results.
            ApplyLicenseGateUi();
            if (_isProLicense)
                await WarmSystemViewAsync().ConfigureAwait(true);
        }
    }
}
