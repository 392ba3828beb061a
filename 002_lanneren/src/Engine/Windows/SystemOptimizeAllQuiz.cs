/*
 * Runs a three-step modal quiz window: a hardware report, then questions about kernel anti-cheat
 * games and whether Memory Integrity may be turned off, then a summary, before handing back the
 * answers. ShowAsync links both the Finished event and the window's Closed event to one completion
 * source, so either one ends the wait. It then returns Answers, which is null after Cancel or
 * Exit. The constructor starts a background hardware analysis that fills _hw, and whichever step
 * is showing when it completes gets refreshed. _step drives ShowStep, and the _finished flag lets
 * Finish run only once.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using UiWindow = Microsoft.UI.Xaml.Window;

namespace lanneren.Engine.Windows
{
    public sealed partial class SystemOptimizeAllQuiz : AppWindowBase
    {
        /// <summary>
        /// Null when the quiz ends through Cancel or Exit; otherwise holds the checkbox choices
        /// plus the hardware advice.
        /// </summary>
        public SystemOptimizeQuizAnswers Answers { get; private set; }

        public event Action Finished;

        /// <summary>
        /// Current page: 0 is the hardware report, 1 is the quiz checkboxes, and 2 (or above) is
        /// the summary.
        /// </summary>
        private int _step;
        private bool _hwLoadStarted;
        /// <summary>
        /// Set by Finish so that any Next click arriving after completion is ignored.
        /// </summary>
        private bool _busy;
        private bool _finished;
        /// <summary>
        /// Stays null until the hardware analysis ends; RefreshSummary shows the loading text while
        /// it is null.
        /// </summary>
        private SystemOptimizeAdvice _hw;

        public static async Task<SystemOptimizeQuizAnswers> ShowAsync()
        {
            var dlg = new SystemOptimizeAllQuiz();
            // TrySetResult is used because Finished and Closed can both fire, and a second signal
            // must be ignored rather than throw.
            var done = new TaskCompletionSource();
            dlg.Finished += () => done.TrySetResult();
            dlg.Closed += (_, _) => done.TrySetResult();

            var owner = App.ResolveMainWindow();
            if (owner != null)
            {
                dlg.AttachOwner(owner);
                dlg.PlaceOnOwner();
            }

            dlg.ActivatePainted();
            // ConfigureAwait(true) resumes on the UI context before Answers is read.
            await done.Task.ConfigureAwait(true);
            return dlg.Answers;
        }

        public SystemOptimizeAllQuiz()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(560, 540);
            CenterOnScreen();

            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
                op.IsMinimizable = false;
            }

            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            _step = 0;
            if (HwBody != null)
                HwBody.Text = lang.sysopt_quiz_hw_loading;
            ShowStep();
            ForceClientPaint();
            // Not awaited; LoadHardwareAsync catches its own exceptions, and the flag inside it
            // stops a second run.
            _ = LoadHardwareAsync();
        }

        private async Task LoadHardwareAsync()
        {
            if (_hwLoadStarted)
                return;
            _hwLoadStarted = true;

            try
            {
                SystemOptimizeAdvice? result = null;
                var work = Task.Run(() => SystemOptimizeHardwareAdvisor.AnalyzeFromApp());
                // Waits at most 12000 ms. If the delay wins, result stays null and default advice
                // is used, while the analysis task keeps running unobserved.
                var winner = await Task.WhenAny(work, Task.Delay(12000)).ConfigureAwait(true);
                if (winner == work)
                    result = await work.ConfigureAwait(true);

                if (result == null)
                    result = new SystemOptimizeAdvice();

                _hw = result;

                // Refreshes only the visible page. Step 1 shows nothing from _hw, and ShowStep
                // re-renders step 2 from _hw when it is reached.
                if (_step == 0 && HwBody != null)
                    HwBody.Text = SystemOptimizeHardwareAdvisor.FormatHardwareReport(_hw);
                else if (_step == 2)
                    RefreshSummary();
            }
            catch
            {
                // Any failure falls back to default advice, so the summary does not stay stuck on
                // the loading text.
                _hw = new SystemOptimizeAdvice();
                if (_step == 0 && HwBody != null)
                    HwBody.Text = SystemOptimizeHardwareAdvisor.FormatHardwareReport(_hw);
                else if (_step == 2)
                    RefreshSummary();
            }
        }

        /// <summary>
        /// Both exit paths pass null, which is how callers tell a cancel from a completed quiz.
        /// </summary>
        private void Exit_func(object sender, RoutedEventArgs e) => Finish(null);
        private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(null);
        private void QuizCheck_Click(object sender, RoutedEventArgs e) => UpdateVbsOptInEnabled();

        /// <summary>
        /// If any anti-cheat box is checked, the VBS opt-in is disabled, forced unchecked and
        /// dimmed to 0.45 opacity; unchecking all of them re-enables it.
        /// </summary>
        private void UpdateVbsOptInEnabled()
        {
            bool playsKernelAc = ChkFaceit?.IsChecked == true ||
                                 ChkValorant?.IsChecked == true ||
                                 ChkOtherAc?.IsChecked == true;
            if (ChkAllowVbs == null) return;
            ChkAllowVbs.IsEnabled = !playsKernelAc;
            if (playsKernelAc)
                ChkAllowVbs.IsChecked = false;
            if (VbsOptInRow != null)
                VbsOptInRow.Opacity = playsKernelAc ? 0.45 : 1.0;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;

            // Steps 0 and 1 advance one page; on step 2 the button reads as start, and pressing it
            // completes the quiz.
            if (_step < 2)
            {
                _step++;
                ShowStep();
                return;
            }

            var answers = ReadAnswers();
            answers.Hardware = _hw;
            Finish(answers);
        }

        private void Finish(SystemOptimizeQuizAnswers answers)
        {
            if (_finished)
                return;
            // Setting this flag before raising Finished means a re-entrant Finish call from a
            // handler or from dismissal returns at once.
            _finished = true;
            Answers = answers;
            _busy = true;
            Finished?.Invoke();
            SafeDismiss();
        }

        private SystemOptimizeQuizAnswers ReadAnswers()
        {
            var a = new SystemOptimizeQuizAnswers
            {
                PlaysFaceit = ChkFaceit?.IsChecked == true,
                PlaysValorant = ChkValorant?.IsChecked == true,
                PlaysOtherKernelAc = ChkOtherAc?.IsChecked == true,
                AllowVbsDisable = ChkAllowVbs?.IsChecked == true
            };
            a.Hardware = _hw;
            return a;
        }

        private void StepProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e)
            => ApplyStepProgressFill();

        private void ApplyStepProgressFill()
        {
            if (StepProgressFill == null || StepProgressTrack == null) return;

            double trackW = StepProgressTrack.ActualWidth;
            // The width is zero before layout, so filling waits for the SizeChanged handler to
            // call again.
            if (trackW <= 0) return;

            // Example: _step 1 gives 2 filled steps, so a 300-wide track gets a 200-wide fill; the
            // clamp keeps the count within 1 to 3.
            int filledSteps = Math.Clamp(_step + 1, 1, 3);
            StepProgressFill.Width = trackW * (filledSteps / 3.0);
        }

        private void ShowStep()
        {
            // Despite the name, this is the 1-based step number, shown as for example "2 / 3".
            int percent = _step + 1;
            if (StepPercentText != null)
                StepPercentText.Text = percent + " / 3";

            ApplyStepProgressFill();

            if (BtnNext != null)
                BtnNext.Content = _step >= 2 ? lang.sysopt_quiz_start : lang.sysopt_quiz_next;

            if (HwBody != null)
                HwBody.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (QuizPanel != null)
                QuizPanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
            if (SummaryBody != null)
                SummaryBody.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;

            switch (_step)
            {
                case 0:
                    if (StepLabel != null) StepLabel.Text = lang.sysopt_quiz_step1_label;
                    if (StepTitle != null) StepTitle.Text = lang.sysopt_quiz_step1_title;
                    // Only fills the report if the analysis has already finished; otherwise
                    // LoadHardwareAsync fills it later.
                    if (_hw != null && HwBody != null)
                        HwBody.Text = SystemOptimizeHardwareAdvisor.FormatHardwareReport(_hw);
                    break;
                case 1:
                    if (StepLabel != null) StepLabel.Text = lang.sysopt_quiz_step2_label;
                    if (StepTitle != null) StepTitle.Text = lang.sysopt_quiz_step2_title;
                    // Reapplies the VBS rule so the opt-in row matches the current checkboxes on
                    // entering the page.
                    UpdateVbsOptInEnabled();
                    break;
                default:
                    if (StepLabel != null) StepLabel.Text = lang.sysopt_quiz_step3_label;
                    if (StepTitle != null) StepTitle.Text = lang.sysopt_quiz_step3_title;
                    RefreshSummary();
                    break;
            }
        }

        private void RefreshSummary()
        {
            if (SummaryBody == null) return;
            if (_hw == null)
            {
                SummaryBody.Text = lang.sysopt_quiz_hw_loading;
                return;
            }

            SummaryBody.Text = BuildSummary();
        }

        private string BuildSummary()
        {
            // Reads the live checkboxes, so the summary reflects whatever was chosen on step 1.
            var answers = ReadAnswers();
            // When loaded, advice is the same object as _hw, so any changes ApplyQuiz makes also
            // travel into the Hardware value that is returned.
            var advice = _hw ?? new SystemOptimizeAdvice();
            SystemOptimizeHardwareAdvisor.ApplyQuiz(advice, answers);

            // Polish text is used when the app language equals pl-PL, ignoring case; any other
            // value, including null, gives English.
            bool pl = string.Equals(
                (Application.Current as App)?.language,
                "pl-PL",
                StringComparison.OrdinalIgnoreCase);

            string hags = advice.Hags
                ? (pl ? "HAGS: WŁ (restart)" : "HAGS: ON (reboot)")
                : (pl ? "HAGS: pomijam" : "HAGS: skip");

            string vbs = advice.VbsDisable
                ? (pl ? "Memory Integrity: WYŁ (restart, nie pod FACEIT)"
                      : "Memory Integrity: OFF (reboot, not for FACEIT)")
                : (pl ? "Memory Integrity: zostawiam WŁ"
                      : "Memory Integrity: leave ON");

            // A null ProfileLabel becomes empty, so the summary then starts with the blank lines.
            return (advice.ProfileLabel ?? string.Empty) +
                   Environment.NewLine + Environment.NewLine +
                   hags + Environment.NewLine +
                   vbs + Environment.NewLine + Environment.NewLine +
                   (pl
                       ? "Reszta opcji jak dotychczas pod wykryty sprzet (RAM, laptop/desktop, dGPU)."
                       : "Other options stay hardware-based (RAM, laptop/desktop, dGPU).");
        }
    }
}
