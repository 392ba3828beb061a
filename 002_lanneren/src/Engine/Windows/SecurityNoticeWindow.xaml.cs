/*
 * Shows a fixed-size popup security notice with a title, message, contact e-mail and case
 * identifier, labelled in Polish or English. The constructor fills the text and sizes, centres and
 * locks the window. The first Loaded or Activated event builds one storyboard: staggered entrance
 * animations, plus looping ring pulses and a glow. The buttons copy the e-mail, open a mailto link
 * carrying the case ID, or raise Completed and dismiss the window.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core.Compat;
using Windows.Foundation;

namespace lanneren.Engine.Windows {
    public sealed partial class SecurityNoticeWindow : AppWindowBase {
        private readonly string _email;
        private readonly string _caseId;
        /// <summary>
        /// Both labels are kept so the copy button can show the confirmation and later switch back
        /// to its normal text.
        /// </summary>
        private readonly string _copiedLabel;
        private readonly string _copyLabel;
        /// <summary>
        /// Guards StartAnimations, which is wired to both Loaded and Activated; Activated can fire
        /// again on later focus changes, and would otherwise rebuild and restart the storyboard.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Raised by the Close button just before the window is dismissed.
        /// </summary>
        public event Action Completed;

        public SecurityNoticeWindow(string title, string message, string email, string caseId, bool polish) {
            InitializeComponent();
            _email = email;
            _caseId = caseId;
            _copyLabel = polish ? "Kopiuj e-mail" : "Copy e-mail";
            _copiedLabel = polish ? "Skopiowano" : "Copied";

            TitleText.Text = title;
            MessageText.Text = message;
            EmailText.Text = email;
            IdText.Text = caseId;
            ContactLabel.Text = polish ? "Kontakt" : "Contact";
            IdLabel.Text = polish ? "Identyfikator sprawy" : "Case ID";
            CopyButton.Content = _copyLabel;
            MailButton.Content = polish ? "Napisz e-mail" : "Write e-mail";
            CloseButton.Content = polish ? "Zamknij" : "Close";

            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(660, 600);
            CenterOnScreen();
            // Only an overlapped presenter exposes these flags; other presenter kinds are left
            // unchanged.
            if (AppWindow.Presenter is OverlappedPresenter presenter) {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            // Whichever of the two events fires first starts the animations; the _started flag
            // makes the second call do nothing.
            Root.Loaded += (_, __) => StartAnimations();
            Activated += (_, __) => StartAnimations();
        }

        private void StartAnimations() {
            if (_started) return;
            _started = true;

            var storyboard = new Storyboard();

            // Entrance start times are staggered: shield at 0 ms, title at 260, message card at
            // 420, contact card at 640, buttons at 820. For example, the message card fades in and
            // rises 14 units between 420 and 840 ms.
            Add(storyboard, Shield, "(UIElement.Opacity)", 0, 1, 380, 0, true);
            // BackEase makes the shield scale overshoot 1 slightly before it settles.
            Add(storyboard, Shield, "(UIElement.RenderTransform).(CompositeTransform.ScaleX)", 0.5, 1, 520, 0, true, true);
            Add(storyboard, Shield, "(UIElement.RenderTransform).(CompositeTransform.ScaleY)", 0.5, 1, 520, 0, true, true);

            Add(storyboard, TitleText, "(UIElement.Opacity)", 0, 1, 380, 260, true);
            Add(storyboard, TitleText, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)", 10, 0, 380, 260, true);

            Add(storyboard, MessageCard, "(UIElement.Opacity)", 0, 1, 420, 420, true);
            Add(storyboard, MessageCard, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)", 14, 0, 420, 420, true);

            Add(storyboard, ContactCard, "(UIElement.Opacity)", 0, 1, 380, 640, true);
            Add(storyboard, Buttons, "(UIElement.Opacity)", 0, 1, 380, 820, true);

            // Ring2 starts 1100 ms later, half of the 2200 ms pulse, so the two rings alternate.
            AddPulse(storyboard, Ring1, 0);
            AddPulse(storyboard, Ring2, 1100);

            // Glow opacity swings between 0.45 and 1.0, taking 1400 ms each way, for as long as
            // the window is open.
            var glow = new DoubleAnimation { From = 0.45, To = 1.0, Duration = TimeSpan.FromMilliseconds(1400), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            Storyboard.SetTarget(glow, Glow);
            Storyboard.SetTargetProperty(glow, "(UIElement.Opacity)");
            storyboard.Children.Add(glow);

            // If Begin throws, the elements that fade in are set straight to full opacity so the
            // notice can still be read.
            try {
                storyboard.Begin();
            } catch (Exception) {
                // An unsupported animation target should not stop a critical
                // notice from being usable. The final visual state is still rendered.
                Shield.Opacity = 1;
                TitleText.Opacity = 1;
                MessageCard.Opacity = 1;
                ContactCard.Opacity = 1;
                Buttons.Opacity = 1;
            }
        }

        /// <summary>
        /// With HoldEnd the property keeps the To value after the animation ends. Without ease the
        /// motion is linear; with ease it uses CubicEase, or a BackEase with amplitude 0.6 when
        /// back is set.
        /// </summary>
        private static void Add(Storyboard sb, DependencyObject target, string path, double from, double to, int ms, int delayMs, bool ease = false, bool back = false) {
            var animation = new DoubleAnimation {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(ms),
                BeginTime = TimeSpan.FromMilliseconds(delayMs),
                FillBehavior = FillBehavior.HoldEnd
            };
            if (ease) animation.EasingFunction = back ? (EasingFunctionBase)new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 } : new CubicEase { EasingMode = EasingMode.EaseOut };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, path);
            sb.Children.Add(animation);
        }

        /// <summary>
        /// Each ring grows from 0.85 to 1.55 on both axes while fading from 0.65 to 0, repeating
        /// every 2200 ms. The first pulse starts 600 ms after delayMs, so Ring1 begins at 600 ms
        /// and Ring2 at 1700 ms.
        /// </summary>
        private static void AddPulse(Storyboard sb, UIElement ring, int delayMs) {
            foreach (var prop in new[] { "ScaleX", "ScaleY" }) {
                var animation = new DoubleAnimation {
                    From = 0.85,
                    To = 1.55,
                    Duration = TimeSpan.FromMilliseconds(2200),
                    BeginTime = TimeSpan.FromMilliseconds(600 + delayMs),
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(animation, ring);
                Storyboard.SetTargetProperty(animation, "(UIElement.RenderTransform).(CompositeTransform." + prop + ")");
                sb.Children.Add(animation);
            }
            var fade = new DoubleAnimation {
                From = 0.65,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(2200),
                BeginTime = TimeSpan.FromMilliseconds(600 + delayMs),
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, ring);
            Storyboard.SetTargetProperty(fade, "(UIElement.Opacity)");
            sb.Children.Add(fade);
        }

        private async void CopyButton_Click(object sender, RoutedEventArgs e) {
            // The label changes only when the copy succeeds. It switches back after 1800 ms, and
            // any error while resetting it is swallowed inside this async void handler.
            if (OptimizeMessageWindow.TryCopyToClipboard(_email)) {
                CopyButton.Content = _copiedLabel;
                await Task.Delay(1800);
                try { CopyButton.Content = _copyLabel; } catch { }
            }
        }

        private async void MailButton_Click(object sender, RoutedEventArgs e) {
            try {
                // Subject and body are percent-escaped so the case ID and line breaks survive
                // inside the mailto query.
                var subject = Uri.EscapeDataString("LanneRen security - " + _caseId);
                var body = Uri.EscapeDataString("Case ID: " + _caseId + "\r\n\r\n");
                // The launch result is discarded, and any exception is swallowed, so a failed
                // launch leaves the window open and shows no message.
                _ = await global::Windows.System.Launcher.LaunchUriAsync(new Uri($"mailto:{_email}?subject={subject}&body={body}"));
            } catch (Exception) {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            // Listeners are notified before SafeDismiss, while the window still exists.
            Completed?.Invoke();
            SafeDismiss();
        }
    }
}
