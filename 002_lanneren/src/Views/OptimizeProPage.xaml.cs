/*
 * Loads the optimizer's API lists and then refreshes the catalog edit buttons; on control load,
 * runs a trial step, then pulls app state and applies the license gate. Exceptions from either
 * awaited call are swallowed, so the UI updates run anyway.
 */
using System;
using System.Threading.Tasks;
using lanneren.Engine;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV
    {
        private async Task EditMainCatalogL()
        {
            if (AppCurrent == null)
                return;

            if (AppCurrent.optimizeProApp == null)
                AppCurrent.optimizeProApp = new optimizePRO();
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, which the button
                // refresh below relies on.
                await AppCurrent.optimizeProApp.LoadProApiListsAsync().ConfigureAwait(true);
            }
            catch
            {
            }

            RefreshCatalogEditButtons();
        }

        private async void UserControl_LoadedL(
            object sender,
            Microsoft.UI.Xaml.RoutedEventArgs e
        )
        {
            try
            {
                await new Functions().BTNTrial().ConfigureAwait(true);
            }
            catch
            {
            }
            PullFromApp();
            ApplyLicenseGateUi();
        }
    }
}
