using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Services;
using System;
using System.CodeDom.Compiler;
using System.Management;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.SpeechRecognition;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT;
namespace lanneren.Views;

[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
public sealed partial class OptimizeSystem : UserControl
{
    private bool _recSyncQueued;

    private ScrollViewer _stickyScroller;

    private CompositionPropertySet _stickyBounds;

    private const double OptSysTwoColumnMinWidth = 980.0;

    private bool _isProLicense;

    private bool OptimizePrivacySettingsBool;

    private bool OptimizeBlockTelemetryandSomeAddsBool;

    private bool OptimizeUserInterfaceBool;

    private bool OptimizeWindowsUpdateBool;

    private bool OptimizeLowerRamUsageBool;

    private bool OptimizeAutomaticDriversFinderBool;

    private bool OptimizeFastStartupBool;

    private bool OptimizeOptimizeGameDVRBool;

    private bool OptimizeOptimizeGameModeBool;

    private bool OptimizeRecallBool;

    private bool OptimizeWidgetsBool;

    private bool OptimizeCopilotButtonBool;

    private bool OptimizeSearchHighlightsBool;

    private bool OptimizeMenuDelayBool;

    private bool OptimizeStartRecBool;

    private bool OptimizeDeliveryOptBool;

    private bool OptimizeOptimizeTransferInternetBool;

    private bool OptimizeMouseBool;

    private bool OptimizeKeyboardBool;

    private bool OptimizeExplorerBool;

    private bool OptimizeHagsBool;

    private bool OptimizeUsbSuspendBool;

    private bool _entered;

    private Storyboard _enterStoryboard;

    private bool OptimizeVbsBool;

    private const int HardwareAdviceTimeoutMs = 15000;

    private bool _systemViewWarmed;

    private bool _syncingToggles;

    private bool _autoHealReady;

    private SystemOptimizeAdvice _cachedHardwareAdvice;

    private static string DispNewId;

    private bool _dispSyncing;

    private static nint[] DYMGetConfigurationBytes;

    private static nint[] IsDefaultAppDomainComparisonResult;
}
