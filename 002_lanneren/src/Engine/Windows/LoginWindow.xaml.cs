/*
 * Runs the sign-in window. It offers a manual credential form, an automatic login through the
 * browser or a QR code that polls an App flag, a six-digit code form, a trial button, and an
 * account panel with logout. All of these share one card, and VisibilityUpdate, ShowAutoLoginUi,
 * HideAutoLoginUi and the code-login helpers switch which panel is visible. The form, automatic
 * and code paths all end in Login_func, which checks the credentials, stores them, checks the
 * license and device binding, and writes the results into the App instance before closing.
 * Automatic login relies on three dispatcher timers that StartAutoLoginFlow creates and
 * StopAutoLoginTimers tears down, and the teardown also runs when the window closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;
using WinRT.Interop;
using lanneren.Services;
using Button = Microsoft.UI.Xaml.Controls.Button;
using RoutedEventArgs = Microsoft.UI.Xaml.RoutedEventArgs;

namespace lanneren.Engine.Windows
{
    public sealed partial class LoginWindow : AppWindowBase
    {
        /// <summary>
        /// Window-side login state, used by VisibilityUpdate to pick the account panel over the
        /// login form. Only VisibilityUpdate sets it, copying from App, and only a successful
        /// logout clears it.
        /// </summary>
        private bool _uiLoggedIn;
        /// <summary>
        /// True while the auto-login progress view is shown. Login_func reports progress steps only
        /// while this is set, and LoadAutoLoginQr discards its image once it turns false.
        /// </summary>
        private bool _autoLoginUiActive;
        /// <summary>
        /// Makes StartAutoLoginFromExternal start the flow at most once for the lifetime of this
        /// window.
        /// </summary>
        private bool _autoLoginKickoffDone;
        /// <summary>
        /// Start of the current auto-login attempt, the reference point for the elapsed-seconds
        /// counter.
        /// </summary>
        private DateTime _autoLoginStartedUtc;
        /// <summary>
        /// One-second timer that watches App.autologinbool. Non-null only between
        /// StartAutoLoginFlow and StopAutoLoginTimers, like the two timers below.
        /// </summary>
        private DispatcherTimer? _autoLoginPollTimer;
        /// <summary>
        /// Fires once, three minutes after the flow starts, unless a successful poll or
        /// HideAutoLoginUi stops it first.
        /// </summary>
        private DispatcherTimer? _autoLoginTimeoutTimer;
        /// <summary>
        /// One-second timer that only refreshes the elapsed-time text.
        /// </summary>
        private DispatcherTimer? _autoLoginElapsedTimer;
        private readonly SwApiClient _api = new();
        private string _uiUsername = string.Empty;
        /// <summary>
        /// Default license label, used when App has none and restored on logout.
        /// </summary>
        private string _uiLicenseType = "basic";

        public LoginWindow()
        {
            InitializeComponent();
            ApplyStaticLang();
            VisibilityUpdate();
            // The trial button is shown only when the current Application is this App and
            // TrialUiHelper allows a trial; otherwise it is collapsed.
            btnTrial.Visibility = Application.Current is App app && TrialUiHelper.CanOfferTrial(app)
                ? Visibility.Visible
                : Visibility.Collapsed;
            SetTitleBar(TitleBar);
            // Fixed 480x520 size. The presenter settings below also disable resizing and
            // maximizing.
            SetSize(480, 520);
            CenterOnScreen();
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
            }

            // Stopping the timers on close keeps their tick handlers from touching the closed
            // window's controls.
            Closed += (_, _) => StopAutoLoginTimers();
        }

        /// <summary>
        /// Entry point for callers outside the window. It behaves like a click on the
        /// automatic-login button, so the browser is opened.
        /// </summary>
        public void StartAutoLoginFromExternal()
        {
            if (_autoLoginKickoffDone) return;
            _autoLoginKickoffDone = true;
            AutoLogin_func(btnAutoLogin, new RoutedEventArgs());
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter op)
                op.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Repeats the constructor's panel and trial-button decisions when the load event fires, so
        /// they reflect App state at that moment.
        /// </summary>
        private void Login_window_Load_func(object sender, RoutedEventArgs e)
        {
            VisibilityUpdate();
            btnTrial.Visibility = Application.Current is App app && TrialUiHelper.CanOfferTrial(app)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Copies localized strings into the static controls. The hidden error TextBlocks also
        /// serve as message sources that Login_func copies into LoginError.
        /// </summary>
        private void ApplyStaticLang()
        {
            LoginHeroKicker.Text = Properties.Langs.lang.login_window_kicker;
            RememberMe.Content = Properties.Langs.lang.RememberMe;
            btnLogin.Content = Properties.Langs.lang.Login;
            btnAutoLoginLabel.Text = Properties.Langs.lang.AutomaticLogin;
            btnQrLoginLabel.Text = Properties.Langs.lang.QrLogin;
            btnCodeLoginLabel.Text = Properties.Langs.lang.CodeLogin;
            btnCodeLoginSubmit.Content = Properties.Langs.lang.CodeLogin_Submit;
            btnCodeLoginBack.Content = Properties.Langs.lang.CodeLogin_Back;
            btnCodeLoginOpenPay.Content = Properties.Langs.lang.CodeLogin_OpenPay;
            CodeLoginHint.Text = Properties.Langs.lang.CodeLogin_Hint;
            AutoLoginQrHint.Text = Properties.Langs.lang.AutoLogin_QrHint;
            langLetter.Text = Properties.Langs.lang.lang_letter;
            btnRegister.Content = Properties.Langs.lang.Register;
            btnTrial.Content = Properties.Langs.lang.TrialTestBtn;
            HWIDerror.Text = Properties.Langs.lang.LOGIN_HwidError;
            LICENSEerror.Text = Properties.Langs.lang.LOGIN_LicenseError;
            DATAerror.Text = Properties.Langs.lang.LOGIN_DataError;
            TRIALend.Text = Properties.Langs.lang.LOGIN_TrialEnd;
            btnMyAccountWeb.Content = Properties.Langs.lang.MyAccountWeb;
            btnLogout.Content = Properties.Langs.lang.Logout;
        }

        /// <summary>
        /// Chooses between the account panel and the login form. It only ever raises _uiLoggedIn
        /// from App; it never lowers it.
        /// </summary>
        private void VisibilityUpdate()
        {
            if (Application.Current is App app && app.IsLoggedIn)
            {
                _uiLoggedIn = true;
                _uiUsername = app.username;
                _uiLicenseType = app.license_type ?? "basic";
            }

            // Pre-fills saved credentials only when the vault is initialized and nobody is logged
            // in. Index 0 holds the username and index 1 the password, and blank saved values
            // leave the boxes untouched.
            if (UserDataVault.IsInitialized && Application.Current is App appLog && !appLog.IsLoggedIn)
            {
                var loginData = _api.GetLoginData();
                if (!string.IsNullOrWhiteSpace(loginData[0])) LoginBox.Text = loginData[0];
                if (!string.IsNullOrWhiteSpace(loginData[1])) PasswordBox.Password = loginData[1];
            }

            if (_uiLoggedIn)
            {
                LoginPanelView.Visibility = Visibility.Collapsed;
                AccountPanelView.Visibility = Visibility.Visible;
                // An empty name or license type is shown as the localized "not found" text rather
                // than a blank line.
                UsernameLoggedIn.Text = string.IsNullOrEmpty(_uiUsername) ? LangExtension.Get("ram_id_not_found", "Not found") : _uiUsername;
                UsernameLoggedInLicenseType.Text = string.IsNullOrEmpty(_uiLicenseType) ? LangExtension.Get("ram_id_not_found", "Not found") : _uiLicenseType;
                SetHeroText(Properties.Langs.lang.Menageprofile, Properties.Langs.lang.login_window_account_desc);
            }
            else
            {
                LoginPanelView.Visibility = Visibility.Visible;
                AccountPanelView.Visibility = Visibility.Collapsed;
                CodeLoginPanelView.Visibility = Visibility.Collapsed;
                SetHeroText(Properties.Langs.lang.AutomaticLogin, Properties.Langs.lang.login_window_guest_desc);
            }
        }

        /// <summary>
        /// Null texts become empty strings, so missing translations clear the hero instead of
        /// throwing.
        /// </summary>
        private void SetHeroText(string title, string description)
        {
            LoginHeroTitle.Text = title ?? string.Empty;
            LoginHeroDesc.Text = description ?? string.Empty;
        }

        /// <summary>
        /// Fades the panel from 0 to 1 opacity over 380 ms and, if a transform is given, slides it
        /// 12 units up to 0 over 420 ms. Every call in this window passes null, so only the fade
        /// runs.
        /// </summary>
        private static void AnimatePanel(UIElement panel, TranslateTransform? translate)
        {
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(380),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, panel);
            Storyboard.SetTargetProperty(fade, "Opacity");

            var sb = new Storyboard();
            sb.Children.Add(fade);

            if (translate != null)
            {
                var slide = new DoubleAnimation
                {
                    From = 12,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(420),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(slide, translate);
                Storyboard.SetTargetProperty(slide, "Y");
                sb.Children.Add(slide);
            }

            sb.Begin();
        }

        /// <summary>
        /// Updates the progress card. With indeterminate set, the value is ignored and the percent
        /// text becomes "…". A determinate value is clamped to 0–100 and rounded, so 72 shows "72%"
        /// and 150 shows "100%". Determinate without a value leaves the bar where it was and clears
        /// the percent text.
        /// </summary>
        private void SetAutoLoginProgress(string status, string detail, double? progressValue = null, bool indeterminate = false)
        {
            AutoLoginStatusText.Text = status ?? string.Empty;
            AutoLoginDetailText.Text = detail ?? string.Empty;
            AutoLoginProgressBar.IsIndeterminate = indeterminate;
            if (!indeterminate && progressValue.HasValue)
            {
                var v = Math.Clamp(progressValue.Value, 0, 100);
                AutoLoginProgressBar.Value = v;
                AutoLoginProgressPercentText.Text = ((int)Math.Round(v)) + "%";
            }
            else
            {
                AutoLoginProgressPercentText.Text = indeterminate ? "…" : string.Empty;
            }

            // Also refreshes the elapsed counter, so each status change shows an up-to-date time.
            RefreshAutoLoginElapsed();
        }

        /// <summary>
        /// Does nothing unless the auto-login view is active.
        /// </summary>
        private void RefreshAutoLoginElapsed()
        {
            if (!_autoLoginUiActive) return;
            // Whole seconds since the attempt started, floored at 0 in case the clock moved
            // backwards.
            var sec = (int)Math.Max(0, (DateTime.UtcNow - _autoLoginStartedUtc).TotalSeconds);
            try
            {
                // The localized text is a format pattern. If formatting throws, the catch falls
                // back to a bare count such as "75s" for 75 seconds.
                AutoLoginTimerText.Text = string.Format(Properties.Langs.lang.AutoLogin_Elapsed, sec);
            }
            catch
            {
                AutoLoginTimerText.Text = sec + "s";
            }
        }

        /// <summary>
        /// Resets the attempt start time and replaces the login form with the progress view. The QR
        /// panel stays hidden until LoadAutoLoginQr supplies an image.
        /// </summary>
        private void ShowAutoLoginUi(bool qrMode = false)
        {
            _autoLoginUiActive = true;
            _autoLoginStartedUtc = DateTime.UtcNow;
            LoginPanelView.Visibility = Visibility.Collapsed;
            LoadingGifAnimation.Visibility = Visibility.Visible;
            AutoLoginQrPanel.Visibility = Visibility.Collapsed;
            AutoLoginQrImage.Source = null;
            // QR-only mode shows a larger code (156) than the browser mode (112), where the code
            // is a secondary option.
            AutoLoginQrImage.Width = AutoLoginQrImage.Height = qrMode ? 156 : 112;
            AutoLoginQrHint.Text = qrMode ? Properties.Langs.lang.QrLogin_ScanHint : Properties.Langs.lang.AutoLogin_QrHint;
            if (qrMode)
            {
                SetHeroText(Properties.Langs.lang.QrLogin, Properties.Langs.lang.QrLogin_Desc);
                // The value 12 is passed, but the indeterminate flag means the bar animates and
                // the percent text shows "…".
                SetAutoLoginProgress(Properties.Langs.lang.QrLogin_Status, Properties.Langs.lang.QrLogin_Detail, 12, indeterminate: true);
            }
            else
            {
                SetHeroText(Properties.Langs.lang.AutomaticLogin, Properties.Langs.lang.login_window_autologin_desc);
                SetAutoLoginProgress(Properties.Langs.lang.AutoLogin_StatusOpening, Properties.Langs.lang.AutoLogin_DetailOpening, 12, indeterminate: true);
            }

            AnimatePanel(LoadingGifAnimation, null);
        }

        /// <summary>
        /// Builds the QR image from the URL that Functions.AutoLogin recorded and returns early if
        /// there is none. Being async void, it runs unawaited from StartAutoLoginFlow.
        /// </summary>
        private async void LoadAutoLoginQr()
        {
            var url = Functions.LastAutoLoginUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            var bmp = await QrCodeImageHelper.TryCreateAsync(url, 6);
            // After the await, the image is dropped if the view was closed or a newer attempt
            // replaced the URL in the meantime. This stops a stale code from appearing.
            if (!_autoLoginUiActive || url != Functions.LastAutoLoginUrl) return;
            if (bmp != null)
            {
                AutoLoginQrImage.Source = bmp;
                AutoLoginQrPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Ends the auto-login view. The flag is cleared first so pending progress and QR updates
        /// become no-ops. ShowCodeLoginUi passes false because it shows its own panel.
        /// </summary>
        private void HideAutoLoginUi(bool restoreLoginPanel)
        {
            _autoLoginUiActive = false;
            StopAutoLoginTimers();
            LoadingGifAnimation.Visibility = Visibility.Collapsed;
            CodeLoginPanelView.Visibility = Visibility.Collapsed;
            if (!restoreLoginPanel) return;
            LoginPanelView.Visibility = Visibility.Visible;
            SetHeroText(Properties.Langs.lang.AutomaticLogin, Properties.Langs.lang.login_window_guest_desc);
            AnimatePanel(LoginPanelView, null);
        }

        /// <summary>Shows the 6-digit code form reusing the login card (no new window).</summary>
        private void ShowCodeLoginUi()
        {
            // Tears down any running auto-login attempt, including its timers, before switching to
            // the code form.
            HideAutoLoginUi(restoreLoginPanel: false);
            LoginPanelView.Visibility = Visibility.Collapsed;
            CodeLoginPanelView.Visibility = Visibility.Visible;
            LoginError.Text = string.Empty;
            CodeLoginBox.Text = string.Empty;
            CodeLoginError.Text = string.Empty;
            CodeLoginUrlText.Text = TrialUpsellService.GetAppLoginCodeUrl(langLetter?.Text).Replace("https://", string.Empty);
            CodeLoginPathText.Text = Properties.Langs.lang.CodeLogin_Path;
            SetHeroText(Properties.Langs.lang.CodeLogin, Properties.Langs.lang.CodeLogin_Desc);
            AnimatePanel(CodeLoginPanelView, null);
            CodeLoginBox.Focus(FocusState.Programmatic);
        }

        private void HideCodeLoginUi()
        {
            CodeLoginPanelView.Visibility = Visibility.Collapsed;
            LoginPanelView.Visibility = Visibility.Visible;
            SetHeroText(Properties.Langs.lang.AutomaticLogin, Properties.Langs.lang.login_window_guest_desc);
            AnimatePanel(LoginPanelView, null);
        }

        private void CodeLogin_func(object sender, RoutedEventArgs e) => ShowCodeLoginUi();

        private void CodeLoginBack_func(object sender, RoutedEventArgs e) => HideCodeLoginUi();

        private void CodeLoginOpenPay_func(object sender, RoutedEventArgs e)
            => TryOpenUrl(TrialUpsellService.GetAppLoginCodeUrl(langLetter?.Text));

        /// <summary>
        /// Keeps the box to at most six digits. For example, "12a34567" becomes "123456".
        /// </summary>
        private void CodeLoginBox_TextChanging(TextBox sender, TextBoxTextChangingEventArgs args)
        {
            var digits = new string((sender.Text ?? string.Empty).Where(char.IsDigit).Take(6).ToArray());
            // Setting Text raises this event again, and this equality check ends that second pass.
            if (digits == sender.Text) return;
            var sel = sender.SelectionStart;
            sender.Text = digits;
            // Restores the caret, capped at the new length so it cannot point past the filtered
            // text.
            sender.SelectionStart = Math.Min(sel, digits.Length);
        }

        private async void CodeLoginSubmit_func(object sender, RoutedEventArgs e)
        {
            var code = CodeLoginBox.Text ?? string.Empty;
            // The submit button re-checks the six-digit rule and stops here with a hint if it
            // fails.
            if (code.Count(char.IsDigit) != 6)
            {
                CodeLoginError.Text = Properties.Langs.lang.CodeLogin_NeedSix;
                return;
            }

            // The button is disabled while the request runs so the code cannot be redeemed twice
            // at once. The finally block re-enables it on every exit.
            btnCodeLoginSubmit.IsEnabled = false;
            CodeLoginError.Text = Properties.Langs.lang.CodeLogin_Checking;
            try
            {
                var functions = new Functions();
                // The redeem call runs on a worker thread to keep the window responsive.
                var json = await Task.Run(() => functions.RedeemLoginCode(code));
                var sep = json.IndexOf('|');
                // The reply is expected as "login|password". No separator, or a separator at index
                // 0 (empty login), counts as an invalid code.
                if (sep <= 0)
                {
                    CodeLoginError.Text = Properties.Langs.lang.CodeLogin_Invalid;
                    return;
                }

                LoginBox.Text = json.Substring(0, sep);
                PasswordBox.Password = json.Substring(sep + 1);
                HideCodeLoginUi();
                // Redeemed credentials go through the normal login path. Login_func is async void,
                // so the finally block runs once it reaches its first await.
                Login_func(this, new RoutedEventArgs());
            }
            finally
            {
                btnCodeLoginSubmit.IsEnabled = true;
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Each timer is stopped, its handler unhooked, and its field
        /// nulled, so a later StartAutoLoginFlow begins clean.
        /// </summary>
        private void StopAutoLoginTimers()
        {
            if (_autoLoginPollTimer != null)
            {
                _autoLoginPollTimer.Stop();
                _autoLoginPollTimer.Tick -= CheckAutoLoginStatus;
                _autoLoginPollTimer = null;
            }

            if (_autoLoginTimeoutTimer != null)
            {
                _autoLoginTimeoutTimer.Stop();
                _autoLoginTimeoutTimer.Tick -= CheckAutoLoginTIMEOUT;
                _autoLoginTimeoutTimer = null;
            }

            if (_autoLoginElapsedTimer != null)
            {
                _autoLoginElapsedTimer.Stop();
                _autoLoginElapsedTimer.Tick -= AutoLoginElapsed_Tick;
                _autoLoginElapsedTimer = null;
            }
        }

        private void AutoLoginElapsed_Tick(object? sender, object e) => RefreshAutoLoginElapsed();

        /// <summary>
        /// On logout the buttons are disabled first. If the guest logout throws, they are
        /// re-enabled and the window stays on the account panel.
        /// </summary>
        private async void Logout_func(object sender, RoutedEventArgs e)
        {
            btnLogout.IsEnabled = false;
            btnMyAccountWeb.IsEnabled = false;
            SetHeroText(Properties.Langs.lang.Logout, Properties.Langs.lang.login_window_logout_desc);
            AnimatePanel(AccountPanelView, null);

            try
            {
                await AppLogoutService.ApplyGuestLogoutAsync();
            }
            catch
            {
                btnLogout.IsEnabled = true;
                btnMyAccountWeb.IsEnabled = true;
                return;
            }

            _uiLoggedIn = false;
            _uiUsername = string.Empty;
            _uiLicenseType = "basic";

            // Fades LoginPanel out over 240 ms, then closes. The 320 ms delay caps the wait, so
            // the window closes even if the storyboard's Completed event never fires.
            var done = new TaskCompletionSource<bool>();
            var fade = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(240),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(fade, LoginPanel);
            Storyboard.SetTargetProperty(fade, "Opacity");
            var sb = new Storyboard();
            sb.Children.Add(fade);
            sb.Completed += (_, _) => done.TrySetResult(true);
            sb.Begin();
            await Task.WhenAny(done.Task, Task.Delay(320));

            Close();
        }

        private void MyAccountWeb_click(object sender, RoutedEventArgs e)
            => TryOpenUrl(TrialUpsellService.GetMyAccountUrl(null));

        /// <summary>
        /// Runs the full sign-in: credential check, storage, license check, device binding, then
        /// App state. In the auto-login view it reports progress at 72, 84 and 92 percent.
        /// </summary>
        private async void Login_func(object sender, RoutedEventArgs e)
        {
            string d_login = LoginBox.Text ?? string.Empty;
            string d_password = PasswordBox.Password ?? string.Empty;

            if (_autoLoginUiActive)
                SetAutoLoginProgress(Properties.Langs.lang.AutoLogin_StatusAuth, Properties.Langs.lang.AutoLogin_DetailAuth, 72, indeterminate: false);

            // Missing input. With both fields empty it returns silently. With only the password
            // blank, it leaves the auto-login view and shows the data error.
            if (string.IsNullOrWhiteSpace(d_login) || string.IsNullOrWhiteSpace(d_password))
            {
                if (!string.IsNullOrEmpty(d_login))
                {
                    HideAutoLoginUi(restoreLoginPanel: true);
                    LoginError.Text = DATAerror.Text;
                }
                return;
            }

            var functions = new Functions();
            var chlog = await functions.CheckLoginAsync(d_login, d_password);
            if (!chlog)
            {
                HideAutoLoginUi(restoreLoginPanel: true);
                LoginError.Text = DATAerror.Text;
                return;
            }

            // The password is passed through Encrypt before being written to the vault, so the
            // plain text is not stored.
            var fas = functions.Encrypt(d_password);
            UserDataVault.WriteUserDataJson("{\"username\":\"" + d_login + "\",\"password\":\"" + fas + "\"}");

            // Clears the partner-trial flag once credentials are accepted, before the license and
            // device checks run.
            if (Application.Current is App trialPartnerApp)
                trialPartnerApp.trialPartner = false;

            if (_autoLoginUiActive)
                SetAutoLoginProgress(Properties.Langs.lang.AutoLogin_StatusLicense, Properties.Langs.lang.AutoLogin_DetailLicense, 84, indeterminate: false);

            var check_typ_lic = await functions.CheckLicenseStatusAsync();
            // A failed license check also resets the App session through FailLoginSession. A bad
            // password above does not.
            if (!check_typ_lic)
            {
                HideAutoLoginUi(restoreLoginPanel: true);
                LoginError.Text = LICENSEerror.Text;
                FailLoginSession();
                return;
            }

            if (_autoLoginUiActive)
                SetAutoLoginProgress(Properties.Langs.lang.AutoLogin_StatusHwid, Properties.Langs.lang.AutoLogin_DetailHwid, 92, indeterminate: false);

            var check_hwid = await functions.CheckHwidSetLoginAsync(d_login, d_password, true);
            // "DeviceLimit" means every device slot is taken. The picker lets the user replace one
            // and returns a new status that goes through the same checks below.
            if (check_hwid == "DeviceLimit")
            {
                check_hwid = await DeviceLimitPicker.PickAndReplaceAsync(functions, d_login, d_password);
            }

            if (check_hwid == "OK")
            {
                if (Application.Current is App app)
                {
                    app.IsLoggedIn = true;
                    app.username = d_login;
                    // Captured before trialbool is cleared, so an active trial session survives
                    // logging in with a non-pro license.
                    var wasTrialSession = app.trialbool && app.tb == "tr";
                    app.trialbool = false;
                    app.license_type = await functions.CheckLicenseTypeAsync(false);
                    // A pro license clears all trial markers. Otherwise a running trial keeps pro
                    // rights by forcing license_type back to "pro".
                    if (App.IsProLicenseType(app.license_type))
                    {
                        app.tb = "";
                        app.trial_timer_status = "0";
                        app.trialPartner = false;
                    }
                    else if (wasTrialSession)
                    {
                        app.trialbool = true;
                        app.license_type = "pro";
                    }

                    app.NotifyLicenseUiChanged();
                    // A failure refreshing the main window's footer is swallowed so the login
                    // still completes and the window closes.
                    try { App.ResolveMainWindow()?.RefreshFooterStatusUiPublic(); }
                    catch { }
                }
                Close();
                return;
            }

            HideAutoLoginUi(restoreLoginPanel: true);
            // Maps the device status to a message: "Cancelled" and "SwapLimit" get localized texts
            // with built-in fallbacks, "Error" uses the HWID error text, and any other value gets
            // a generic one.
            LoginError.Text = check_hwid switch
            {
                "Cancelled" => LangExtension.Get("device_pick_cancelled",
                    "Logowanie przerwane: wszystkie urządzenia na koncie są zajęte. Odepnij jedno tutaj albo na pay.lanneren.com (Urządzenia)."),
                "SwapLimit" => LangExtension.Get("device_swap_limit",
                    "Limit zmian urządzeń wykorzystany. Spróbuj później - termin następnej zmiany jest w powiadomieniach i na pay.lanneren.com (Urządzenia)."),
                "Error" => HWIDerror.Text,
                _ => "Error hwid"
            };
            FailLoginSession();
        }

        /// <summary>
        /// Resets App to a logged-out state after a failed license or device check. The license
        /// falls back to "pro" only while a trial session (trialbool with tb "tr") is active, and
        /// then any optimization run that needs pro is stopped.
        /// </summary>
        private static void FailLoginSession()
        {
            if (Application.Current is not App app) return;
            App.Username = App.Password = null;
            app.username = "";
            app.IsLoggedIn = false;
            app.license_type = app is { trialbool: true, tb: "tr" } ? "pro" : "basic";
            OptimizeRunner.StopIfLicenseNotPro();
        }

        private void AutoLogin_func(object sender, RoutedEventArgs e) => StartAutoLoginFlow(openBrowser: true);

        /// <summary>QR-only mode: no browser, just shows QR + waits for scan.</summary>
        private void QrLogin_func(object sender, RoutedEventArgs e) => StartAutoLoginFlow(openBrowser: false);

        /// <summary>
        /// Shared by the automatic and QR buttons. openBrowser false only skips the browser launch
        /// and switches the view to QR mode.
        /// </summary>
        private void StartAutoLoginFlow(bool openBrowser)
        {
            // The flag is cleared before starting, so the poll reacts only to a completion
            // signalled after this point.
            if (Application.Current is App appFlag)
                appFlag.autologinbool = false;

            var functions = new Functions();
            functions.AutoLogin(langLetter?.Text ?? "en", openBrowser);
            ShowAutoLoginUi(qrMode: !openBrowser);
            LoadAutoLoginQr();
            if (openBrowser)
                SetAutoLoginProgress(Properties.Langs.lang.AutoLogin_StatusWaiting, Properties.Langs.lang.AutoLogin_DetailWaiting, 28, indeterminate: true);
            else
                SetAutoLoginProgress(Properties.Langs.lang.QrLogin_Status, Properties.Langs.lang.QrLogin_Detail, 28, indeterminate: true);

            // Timers from an earlier attempt are stopped before new ones are created, so repeated
            // clicks never leave two sets running.
            StopAutoLoginTimers();

            _autoLoginElapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _autoLoginElapsedTimer.Tick += AutoLoginElapsed_Tick;
            _autoLoginElapsedTimer.Start();

            _autoLoginPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _autoLoginPollTimer.Tick += CheckAutoLoginStatus;
            _autoLoginPollTimer.Start();

            _autoLoginTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            _autoLoginTimeoutTimer.Tick += CheckAutoLoginTIMEOUT;
            _autoLoginTimeoutTimer.Start();
        }

        /// <summary>
        /// Three minutes with no signal. HideAutoLoginUi stops every timer, including this one, so
        /// it fires once.
        /// </summary>
        private void CheckAutoLoginTIMEOUT(object? sender, object e)
        {
            HideAutoLoginUi(restoreLoginPanel: true);
            LoginError.Text = Properties.Langs.lang.AutoLogin_Timeout;
        }

        /// <summary>
        /// Ticks every second. Once App.autologinbool is true, it stops all timers, including the
        /// timeout, shows 60 percent, and reads the received credentials.
        /// </summary>
        private void CheckAutoLoginStatus(object? sender, object e)
        {
            RefreshAutoLoginElapsed();
            if (Application.Current is App { autologinbool: true })
            {
                StopAutoLoginTimers();
                SetAutoLoginProgress(Properties.Langs.lang.AutoLogin_StatusReceived, Properties.Langs.lang.AutoLogin_DetailReceived, 60, indeterminate: false);
                AutoLoginFromFile();
            }
        }

        /// <summary>
        /// Reads credentials through Functions rather than the _api client. Login starts only when
        /// both parts are present, and any exception is swallowed.
        /// </summary>
        private void AutoLoginFromFile()
        {
            try
            {
                var loginData = new Functions().GetLoginData();
                if (!string.IsNullOrEmpty(loginData[0])) LoginBox.Text = loginData[0];
                if (!string.IsNullOrEmpty(loginData[1])) PasswordBox.Password = loginData[1];
                if (!string.IsNullOrEmpty(loginData[0]) && !string.IsNullOrEmpty(loginData[1]))
                    Login_func(this, new RoutedEventArgs());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The trial starts only when the ban check returns "none". Any other reply is shown as the
        /// error text.
        /// </summary>
        private void TestTrial_func(object sender, RoutedEventArgs e)
        {
            var functions = new Functions();
            var ban = functions.TrialIpBanCheck();
            if (ban != "none")
            {
                LoginError.Text = ban;
                return;
            }

            var status = functions.StartTrialFunc();
            // The specific "ended" status is replaced by its localized text. Other statuses are
            // shown as returned.
            LoginError.Text = status == "Trial mode has ended" ? TRIALend.Text : status;

            // The window closes only if App now reports an active trial session, after refreshing
            // the license type.
            if (Application.Current is App app && app.trialbool && app.tb == "tr")
            {
                functions.CheckLicenseType(false);
                Close();
            }
        }

        private void Register_func(object sender, RoutedEventArgs e)
            => TryOpenUrl(TrialUpsellService.GetRegisterUrl(langLetter?.Text));

        /// <summary>
        /// Opens the URL through the shell so the default handler takes it. Any failure to launch
        /// is ignored.
        /// </summary>
        private static void TryOpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }
}
