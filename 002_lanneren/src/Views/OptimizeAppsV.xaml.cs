/*
 * Declares the per-instance state of a sealed partial WinUI user control that implements
 * IDisposable and ITrayRestorable. The state is a set of boolean flags, two storyboard references,
 * an integer generation counter, an integer serial, the current AppsListDataSimple selection, a
 * cancellation source and a Steam settings state value. Every field starts at its default: false,
 * zero or null.
 */
using System.Runtime.Versioning;
using System.Net.Http;
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.Core;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32.TaskScheduler;
using lanneren.Core;
using lanneren.Core.Compat;
using static lanneren.Engine.SteamClientSettings;

namespace lanneren.Views
{
    public sealed partial class OptimizeAppsV : Microsoft.UI.Xaml.Controls.UserControl, IDisposable, ITrayRestorable
    {
        private bool _amdBusy;
        /// <summary>
        /// Both storyboard fields stay null until assigned, so any code that reads them has to
        /// allow for null.
        /// </summary>
        private Microsoft.UI.Xaml.Media.Animation.Storyboard _paywallSpinnerStoryboard;
        private bool _disposed;
        private bool _isProLicense;
        private bool _appsCatalogBusy;
        private bool _refreshingAppsCatalog;
        private int _appsCatalogGen;
        private bool lockBool;
        private AppsListDataSimple _selected;
        /// <summary>
        /// CancellationTokenSource is itself IDisposable, so it is an owned resource that falls
        /// under this class's IDisposable contract.
        /// </summary>
        private System.Threading.CancellationTokenSource _detailLoadCts;
        private bool _lockAppStart;
        private bool _suppressPrioritySave;
        private bool _entered;
        private Microsoft.UI.Xaml.Media.Animation.Storyboard _enterStoryboard;
        private bool _catalogBrowse;
        private bool _steamChoiceHooked;
        private int _steamChoiceSerial;
        /// <summary>
        /// The type is the State type nested in lanneren.Engine.SteamClientSettings, whose static
        /// members the using static directive above also brings into scope.
        /// </summary>
        private lanneren.Engine.SteamClientSettings.State _steamChoiceState;
    }
}
