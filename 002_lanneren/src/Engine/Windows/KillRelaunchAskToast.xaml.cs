using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// Tray toast that asks, after a PRO session, whether the processes the session closed should be
/// started again. Yes launches them, No leaves them closed, the preview button lists them. The
/// toast is withdrawn when the game comes back to the front.
/// </summary>
public sealed partial class KillRelaunchAskToast : AppWindowBase
{
    private const int ToastWidth = 360;
    private const int ToastHeight = 150;
    private static KillRelaunchAskToast? _instance;
    private IReadOnlyList<KillRelaunchPending> _pending = Array.Empty<KillRelaunchPending>();

    /// <summary>True while the toast is on screen (the stats toast stacks above it).</summary>
    public static bool IsVisibleNow => _instance != null && _instance.AppWindow.IsVisible;

    public KillRelaunchAskToast()
    {
        InitializeComponent();
        UseToastChrome(false);
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
            op.IsAlwaysOnTop = true;
        }
        TitleText.Text = LangExtension.Get("pro_kill_relaunch_ask_short", "Ask before relaunching");
        PreviewButton.Content = LangExtension.Get("pro_kill_relaunch_preview_title", "What we will restore");
        NoButton.Content = Properties.Langs.lang.Btn_No;
        YesButton.Content = Properties.Langs.lang.Btn_Yes;
        Closed += (_, _) =>
        {
            if (ReferenceEquals(_instance, this))
                _instance = null;
        };
    }

    /// <summary>Shows (or refreshes) the toast for the processes in <paramref name="pending"/>.</summary>
    public static void Offer(IReadOnlyList<KillRelaunchPending> pending)
    {
        if (pending == null || pending.Count == 0)
            return;
        var copy = pending.ToList();
        RunOnUi(() =>
        {
            var toast = _instance ??= new KillRelaunchAskToast();
            toast._pending = copy;
            toast.BodyText.Text = string.Format(
                LangExtension.Get("pro_kill_relaunch_preview_intro",
                    "LanneRen closed these {0} processes this session and can start them again."),
                copy.Count);
            toast.PlaceOnPrimaryTray();
            toast.AppWindow.Show(false);
        });
    }

    /// <summary>Hides the toast because the game is in front again; the list stays deferred.</summary>
    public static void WithdrawBecauseGameReturned()
    {
        RunOnUi(() =>
        {
            try { _instance?.AppWindow.Hide(); } catch { }
        });
    }

    private static void RunOnUi(Action action)
    {
        if (UiDispatcher.CheckAccess()) action();
        else UiDispatcher.BeginInvoke(action);
    }

    private void PlaceOnPrimaryTray()
    {
        var work = DisplayArea.Primary.WorkArea;
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
            work.X + work.Width - ToastWidth - 16,
            work.Y + work.Height - ToastHeight - 16,
            ToastWidth, ToastHeight));
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        var pending = _pending.ToList();
        AppWindow.Hide();
        KillRelaunchStore.LaunchPending(pending);
        Answered(pending);
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        AppWindow.Hide();
        Answered(_pending);
    }

    /// <summary>An answer (Yes or No) acknowledges the list, so the next session end does not offer it again.</summary>
    private static void Answered(IReadOnlyList<KillRelaunchPending> pending)
        => (Application.Current as App)?.optimizeProApp?.AckKillRelaunchAsk(pending);

    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        var preview = new KillRelaunchPreviewWindow(_pending);
        preview.Activate();
    }
}
