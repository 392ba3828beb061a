/*
 * Runs a timed self-test of the pro optimization mode from a button. If the mode was explicitly
 * off, the handler switches it on and registers the "lanneren" process with a fresh optimizer. It
 * then shows an owned TestWindow and feeds it progress until the countdown ends or the window
 * closes. Afterwards it undoes both changes. The shared isTestRunning flag, cleared when the
 * window closes, is what stops the countdown early. Helpers switch the app timer service's high
 * precision on or off, and OptimizePro_Run runs the optimizer while skipUIchanges is set.
 */
using System;
using System.Web;
using System.Linq.Expressions;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Class;
using lanneren.Controls;
using lanneren.Controls.MsgBoxColor;
using lanneren.Core;
using lanneren.Services;
using System.Threading.Tasks;
using System.Windows.Markup;


namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Interaction logic for OptimizeProV.xaml
    /// </summary>
    public partial class OptimizeProV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// The button stays disabled until the finally block, so the test can't be started again
        /// while it runs.
        /// </summary>
        private async void Btn_test_optimize_pro_Click(object sender, RoutedEventArgs e)
        {
            Btn_test_optimize_pro.IsEnabled = false;
            bool? wasChecked = BtnOptimizePro_New.IsChecked;
            string processName = "lanneren";

            // Null (indeterminate) is not false, so only an explicitly unchecked toggle is
            // switched on here and switched back afterwards.
            if (wasChecked == false)
            {
                // switch the mode on for the duration of the test
                await Dispatcher.InvokeAsync(() =>
                {
                    BtnOptimizePro_New.IsChecked = true;
                    // The toggle handler is called directly with a null sender to apply the new
                    // checked state.
                    BtnOptimizeProFS_Yes_Not(null, new RoutedEventArgs());
                });
                await Task.Delay(2000);
            }

            var optimizer = new lanneren.Engine.optimizePRO();
            optimizer.User_AddProcessToListNoFullscreenJustActive(processName);
            await Task.Delay(500);

            TestWindow testWindow = new TestWindow
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Closing the window, by the user or by the finally block, clears isTestRunning, which
            // TestingInProgress checks each tick.
            testWindow.Closed += (s, args) => isTestRunning = false;
            testWindow.Show();
            isTestRunning = true;

            try
            {
                try
                {
                    await TestingOptimizePro(testWindow);
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the test is shown in the window's status line
                    // before the window closes.
                    await Dispatcher.InvokeAsync(() => testWindow.UpdateProgress(100, "Error: " + ex.Message, ""));
                }
            }
            finally
            {
                await Task.Delay(500);
                await Dispatcher.InvokeAsync(() => testWindow.Close());

                // This mirrors the check above, so the restore happens only when the mode was
                // switched on for the test.
                if (wasChecked == false)
                {
                    // restore the previous state
                    await Dispatcher.InvokeAsync(() =>
                    {
                        BtnOptimizePro_New.IsChecked = false;
                        BtnOptimizeProFS_Yes_Not(null, new RoutedEventArgs());
                    });
                    await Task.Delay(500);
                }

                // Removes the process from the same optimizer instance and under the same name it
                // was added with.
                optimizer.User_RemoveProcessFromListNoFullscrennJustActive(processName);
                await Task.Delay(500);
                Btn_test_optimize_pro.IsEnabled = true;
            }
        }

        public async Task DisableHighPrecisionBriefAsync()
        {
            try { (Application.Current as App)?._timerService.DisableHighPrecision(); } catch { }
            await Task.CompletedTask;
        }
        public async Task EnableHighPrecisionAsync()
        {
            // High precision is re-enabled only if the app's KernelTimer_High_Freq_onoff setting
            // is on; errors from the timer service are ignored.
            if (!((App)Application.Current).KernelTimer_High_Freq_onoff) return;

            try {

                (Application.Current as App)?._timerService.EnableHighPrecision();

            }

            catch { }
            await Task.CompletedTask;
        }

        private async Task TestingInProgress(TestWindow testWindow, int timesec)
        {
            int percentage = 0;
            string timeleftText = ((App)Application.Current).language == "pl-PL" ? "Pozostały czas: " : "Timeleft: ";
            string optimizeText = ((App)Application.Current).language == "pl-PL" ? "Optymalizacja: " : "Optimize: ";

            // Each iteration waits 500 ms, so timesec counts iterations: 120 gives about 60 s
            // while the label counts down 120 to 1.
            for (int i = 0; i < timesec; i++)
            {
                if (!isTestRunning) return;

                // The flag is re-read on every tick, so the label follows live changes to the
                // mode.
                bool active = ((App)Application.Current).optimizeagressivepro;
                string opttext = "";
                if (active)
                {
                    opttext = optimizeText + "ACTIVE";
                    if (((App)Application.Current).language == "pl-PL") opttext = optimizeText + "AKTYWNA";
                }
                else
                {
                    opttext = optimizeText + "NOT ACTIVE";
                    if (((App)Application.Current).language == "pl-PL") opttext = optimizeText + "NIEAKTYWNA";
                }

                // Integer division keeps this below 100 inside the loop. For example, i=30 and
                // timesec=120 give 25% and "Timeleft: 90s". The 100% comes from
                // TestingOptimizePro's finally.
                percentage = i * 100 / timesec;
                string status = timeleftText + (timesec - i).ToString() + "s";

                if (testWindow != null)
                    await Dispatcher.InvokeAsync(() => testWindow.UpdateProgress(percentage, status, opttext));

                await Task.Delay(500);
            }
        }

        private async Task TestingOptimizePro(TestWindow testWindow)
        {
            try
            {
                try
                {
                    await TestingInProgress(testWindow, 120);
                }
                catch (Exception ex)
                {
                    // Errors are shown at 0%, but the finally below then replaces them with "Test
                    // finished" at 100%.
                    await Dispatcher.InvokeAsync(() => testWindow.UpdateProgress(0, "Error: " + ex.Message, ""));
                }
            }
            finally
            {
                await Dispatcher.InvokeAsync(() => testWindow.UpdateProgress(100, "Test finished", ""));
            }
        }

        private async Task OptimizePro_Run()
        {
            // skipUIchanges stays set for the whole run and is cleared on both the success path
            // and the error path.
            skipUIchanges = true;
            try
            {
                optimizePro = false;

                await lanneren.Services.OptimizeRunner.OptimizePro_Run(true, false);

                // Invoke is synchronous, so MakeChanges has finished before the flag is cleared.
                Dispatcher.Invoke(MakeChanges);
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() =>
                    ShowErrorMsgBox(
                        app.language == "pl-PL" ? "Wystąpił błąd" : "Error occurred",
                        app.language == "pl-PL"
                            ? $"Wystąpił błąd podczas optymalizacji: {e.Message}\n\n{e.InnerException}"
                            : $"Error occurred on optimize: {e.Message}\n\n{e.InnerException}",
                        app.language == "pl-PL" ? "Zamknij" : "Close"));
                skipUIchanges = false;
            }
            skipUIchanges = false;
        }
    }
}
