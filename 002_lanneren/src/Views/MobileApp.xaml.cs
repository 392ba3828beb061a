/*
 * A WinUI page for the mobile companion server. On load it copies the App's settings into its
 * switches and subscribes to App, tray-idle, virtual-camera and live-log events. On unload it
 * removes those same handlers and stops its timers. PIN loading, the pair pane and the firewall
 * check are queued at low priority after the switches are set. A visibility callback starts the
 * server-status timer when the page is shown and stops it when hidden.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class MobileApp : UserControl
{
    /// <summary>
    /// Set to true only around the block in LoadedMain that writes the App's settings into the
    /// switches. A finally block clears it, so an exception there cannot leave it set.
    /// </summary>
    private bool _syncingToggles;
    private bool _syncingMicOut;
    private int _firewallRefreshGen;

    private Microsoft.UI.Xaml.DispatcherTimer? _serverStatusTimer;
    private Microsoft.UI.Xaml.DispatcherTimer? _vcamPreviewTimer;
    private uint _vcamSeq;
    private WriteableBitmap? _vcamBmp;
    private byte[]? _vcamBgra;
    private const int VcamPrevW = 320;
    private const int VcamPrevH = 180;



    // ── tabs / panes ──
    private bool _tabsReady;
    private bool _serverBusy;

    // Background page building tracker
    private readonly Dictionary<string, bool> _featBuilt =
        new(StringComparer.Ordinal);

    private string? _activeFeatGroup;

    private Microsoft.UI.Xaml.DispatcherTimer? _featPulseTimer;
    private Microsoft.UI.Xaml.Controls.Border? _featPulseBorder;
    private bool _featHostHooked;
    private bool _featLayoutBusy;
    private bool _featNarrow;


    private int _tabGen;




    // ── pair / QR ──
    private int _pairRefreshGen;
    /// <summary>
    /// DateTime.MinValue is earlier than any real refresh time.
    /// </summary>
    private DateTime _pairRefreshed = DateTime.MinValue;
    private string _pairIp = "";
    private string _pairPayload = "";
    private string _pairListSig = "";
    private string _pairQrShown = "";
    private bool _pairIpUser;

    public MobileApp()
    {
        InitializeComponent();
        // Both lists are bound straight to the shared MobileLiveLog collections, so changes to
        // those collections show up here without copying.
        PhoneList.ItemsSource = MobileLiveLog.Phones;
        LogList.ItemsSource = MobileLiveLog.Logs;
        UpdatePhoneLogEmpty();
        RegisterPropertyChangedCallback(VisibilityProperty, OnMobileVisibilityChanged);
        // Undoes every subscription LoadedMain makes. TrayIdleService and MobileVirtualCam are
        // reached through their type names, and static events keep their subscribers alive, so a
        // handler left attached would keep this control in memory.
        Unloaded += (_, _) =>
        {
            TrayIdleService.IdleEntered -= OnTrayIdleEntered;
            TrayIdleService.IdleLeft -= OnTrayIdleLeft;
            StopServerStatusTimer();
            StopVcamPreview();
            MobileVirtualCam.Changed -= OnVcamChanged;
            MobileLiveLog.Phones.CollectionChanged -= OnPhoneLogCollectionsChanged;
            MobileLiveLog.Logs.CollectionChanged -= OnPhoneLogCollectionsChanged;
            var app = AppCurrent;
            if (app != null)
            {
                app.AutostartUiChanged -= OnAppAutostartUiChanged;
                app.OptimizeStepUiChanged -= OnAppOptimizeStepUiChanged;
            }
        };
    }

    private static App? AppCurrent => Application.Current as App;

    private void LoadedMain(object sender, RoutedEventArgs e)
    {
        loading_anim.Visibility = Visibility.Collapsed;
        ApplyServerSwitchLock();
        var a = AppCurrent;
        if (a == null)
        {
            // With no App there is nothing to sync or subscribe to, but tab code is still marked
            // ready.
            _tabsReady = true;
            return;
        }

        // Removing before adding keeps exactly one handler attached even if Loaded fires more than
        // once. The same pattern is used for every subscription below.
        a.AutostartUiChanged -= OnAppAutostartUiChanged;
        a.AutostartUiChanged += OnAppAutostartUiChanged;
        a.OptimizeStepUiChanged -= OnAppOptimizeStepUiChanged;
        a.OptimizeStepUiChanged += OnAppOptimizeStepUiChanged;
        MobileVirtualCam.Changed -= OnVcamChanged;
        MobileVirtualCam.Changed += OnVcamChanged;

        _syncingToggles = true;
        try
        {
            Btn_Mobileserver.IsOn = a._mobileServer?.CheckServerStatus() ?? false;
            SetServerChip(Btn_Mobileserver.IsOn, null);
            AutostartMobile_New.IsOn = a.AutostartMobileAppBool;
            PinCode_New.IsOn = a.PINCODEMobileAppBool;
            MobileDeepLogs_New.IsOn = a.MobileDeepLogs;
            MobileLogToFile_New.IsOn = a.MobileLogToFile;
            SyncLogFileUi(a.MobileLogToFile);
            VcamPreviewSwitch.IsOn = a.MobileCamPreviewShow;
            VcamSmoothSwitch.IsOn = a.MobileCamSmooth;
            // Maps the stored frame rate to a list index. For example, 15 gives index 2, while any
            // unlisted value such as 60 falls back to index 0.
            VcamPreviewFps.SelectedIndex = a.MobileCamPreviewFps switch
            {
                30 => 1,
                15 => 2,
                5 => 3,
                _ => 0
            };
            PinCodeInput.Visibility = PinCode_New.IsOn ? Visibility.Visible : Visibility.Collapsed;
            SyncPairPinReadout();
            // Not awaited. Only the part of the call before its first await runs while
            // _syncingToggles is still true.
            _ = LoadMobileOptimizeToggleStateAsync();
        }
        finally
        {
            _syncingToggles = false;
        }

        _tabsReady = true;
        // Low priority lets pending higher-priority dispatcher work run before the PIN file and
        // the pair pane are handled.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, FinishMobileEnter);

        TrayIdleService.IdleEntered -= OnTrayIdleEntered;
        TrayIdleService.IdleEntered += OnTrayIdleEntered;
        TrayIdleService.IdleLeft -= OnTrayIdleLeft;
        TrayIdleService.IdleLeft += OnTrayIdleLeft;
        EnsureServerStatusTimer();

        MobileLiveLog.Phones.CollectionChanged -= OnPhoneLogCollectionsChanged;
        MobileLiveLog.Phones.CollectionChanged += OnPhoneLogCollectionsChanged;
        MobileLiveLog.Logs.CollectionChanged -= OnPhoneLogCollectionsChanged;
        MobileLiveLog.Logs.CollectionChanged += OnPhoneLogCollectionsChanged;
        UpdatePhoneLogEmpty();
    }

    /// <summary>
    /// Fills as many PIN boxes as the array has entries, up to four, and turns null entries into
    /// empty text. Any exception while reading the PIN is swallowed, so the pair-pane and firewall
    /// refreshes below still run.
    /// </summary>
    private void FinishMobileEnter()
    {
        var a = AppCurrent;
        if (a == null) return;

        try
        {
            a.ReadMobilePinFromFile();
            if (a.PIN_CODE != null)
            {
                if (a.PIN_CODE.Length > 0) PinBox1.Text = a.PIN_CODE[0] ?? "";
                if (a.PIN_CODE.Length > 1) PinBox2.Text = a.PIN_CODE[1] ?? "";
                if (a.PIN_CODE.Length > 2) PinBox3.Text = a.PIN_CODE[2] ?? "";
                if (a.PIN_CODE.Length > 3) PinBox4.Text = a.PIN_CODE[3] ?? "";
            }
            SyncPairPinReadout();
        }
        catch (Exception)
        {
        }

        RefreshPairPaneAsync();
        RefreshFirewallStatus(false);
        BlurAcrylicRefreshHelper.ScheduleStartupRefresh(this);
    }

    private void OnMobileVisibilityChanged(DependencyObject sender, DependencyProperty dp)
    {
        // Showing the page again restarts the status timer and re-reads autostart and the switch
        // lock, which may have changed while it was hidden.
        if (Visibility == Visibility.Visible)
        {
            EnsureServerStatusTimer();
            SyncAutostartFromApp();
            ApplyServerSwitchLock();
            return;
        }
        // While the page is hidden the timer is stopped, so no status polling happens.
        StopServerStatusTimer();
    }

    /// <summary>
    /// The two keys are passed to CollapsibleSection as the expand and collapse entries for the
    /// firewall details section.
    /// </summary>
    private void MobileFwToggle_Loaded(object sender, RoutedEventArgs e) =>
        CollapsibleSection.Attach(MobileFwToggle, MobileFwBody, MobileFwTitle, MobileFwChevron,
            expandKey: "mobile_fw_details_show", collapseKey: "mobile_fw_details_hide");
}
