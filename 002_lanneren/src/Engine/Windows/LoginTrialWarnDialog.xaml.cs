/*
 * Asks a trial-partner user to confirm before sign-in continues, and lets every other user through
 * without a dialog. ConfirmIfNeededAsync builds the dialog through CreateIfNeeded, shows it and
 * completes when the window closes. It returns the Confirmed flag, which the Yes or No button sets
 * just before closing. Closing the window any other way leaves Confirmed false.
 */
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using lanneren.Services;

namespace lanneren.Engine.Windows
{
    /// <summary>Modal notice when a trialPartner license is signing in — login continues on Confirmed.</summary>
    public sealed partial class LoginTrialWarnDialog : AppWindowBase
    {
        public bool Confirmed { get; private set; }

        public LoginTrialWarnDialog()
        {
            InitializeComponent();
            ApplyStaticLang();
            SetTitleBar(TitleBar);
            SetSize(480, 360);
            CenterOnScreen();
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
            }
        }

        /// <summary>Return dialog only when the licence requires it.</summary>
        public static LoginTrialWarnDialog CreateIfNeeded()
        {
            // Open in the user's active language (not system default).
            StartupPipeline.ApplyCulture();
            var app = Application.Current as App;
            if (app == null) return null;
            string title;
            string body;
            if (app.trialPartner)
            {
                title = lang.login_partner_warn_title;
                body = lang.login_partner_warn_body;
            }
            else
                // Other users are not warned on sign-in.
                return null;

            // The object initializer runs after the constructor, so these partner texts replace
            // the trial title and body that ApplyStaticLang set. A null resource string becomes
            // empty.
            return new LoginTrialWarnDialog
            {
                WarnTitle = { Text = title ?? string.Empty },
                WarnBody = { Text = body ?? string.Empty }
            };
        }

        /// <summary>Return true if login should proceed.</summary>
        public static async Task<bool> ConfirmIfNeededAsync()
        {
            var dlg = CreateIfNeeded();
            // No dialog means no warning is required, so login proceeds.
            if (dlg == null) return true;

            var tcs = new TaskCompletionSource<bool>();
            // The result is taken when the window closes rather than on a button click, so closing
            // by any route completes the task. TrySetResult ignores any later completion.
            dlg.Closed += (_, _) => tcs.TrySetResult(dlg.Confirmed);
            dlg.Activate();
            // ConfigureAwait(true) resumes on the captured UI context so the caller can keep
            // working with windows.
            return await tcs.Task.ConfigureAwait(true);
        }

        void ApplyStaticLang()
        {
            WarnKicker.Text = lanneren.Properties.Langs.lang.login_trial_warn_kicker;
            WarnTitle.Text = lanneren.Properties.Langs.lang.login_trial_warn_title;
            WarnBody.Text = lanneren.Properties.Langs.lang.login_trial_warn_body;
            StayOnTrialBtn.Content = lanneren.Properties.Langs.lang.login_trial_warn_no;
            LoginAnywayBtn.Content = lanneren.Properties.Langs.lang.login_trial_warn_yes;
        }

        void Yes_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        void No_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            Close();
        }
    }
}
