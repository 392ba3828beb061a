/*
 * A WinUI overlay control that keeps its ProgressRing's activity tied to the control's own
 * Visibility and its scrim element's visibility tied to ShowScrim. Both Visibility changes and
 * Loaded go to SyncRing, and Unloaded turns the ring off whatever the Visibility. ShowScrim
 * changes go through a static callback to SyncScrim, which the constructor also calls once after
 * InitializeComponent.
 */
#pragma warning disable 1591

namespace lanneren.Views.Controls
{
    /// <summary>
    /// Reusable page loader overlay. Shows a semi-transparent scrim with a
    /// centered ProgressRing, Title, and Message while the parent page is loading.
    ///
    /// The ring is deactivated while Visibility is Collapsed so it stops
    /// consuming CPU. ShowScrim lets you turn the dim overlay on/off without
    /// removing the spinner (e.g. when the body is already behind another panel).
    /// </summary>
    public sealed partial class SwPageLoader : Microsoft.UI.Xaml.Controls.UserControl
    {
        // ── Dependency properties ───────────────────────────────────────────

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TitleProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(Title), typeof(string), typeof(SwPageLoader),
                new global::Microsoft.UI.Xaml.PropertyMetadata(""));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty MessageProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(Message), typeof(string), typeof(SwPageLoader),
                new global::Microsoft.UI.Xaml.PropertyMetadata(""));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ShowScrimProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(ShowScrim), typeof(bool), typeof(SwPageLoader),
                new global::Microsoft.UI.Xaml.PropertyMetadata(true, OnShowScrimChanged));

        public bool ShowScrim
        {
            get => (bool)GetValue(ShowScrimProperty);
            set => SetValue(ShowScrimProperty, value);
        }

        // ── Constructor ─────────────────────────────────────────────────────

        public SwPageLoader()
        {
            InitializeComponent();
            // Visibility belongs to UIElement, so a registered callback is how this control hears
            // of it; without it, collapsing the loader after load would leave the ring active.
            RegisterPropertyChangedCallback(Microsoft.UI.Xaml.UIElement.VisibilityProperty, OnVisibilityChanged);
            // Unloaded sets the ring inactive without touching Visibility, so re-entering the tree
            // needs this re-sync to turn a still-Visible ring back on.
            Loaded += (_, __) => SyncRing();
            Unloaded += (_, __) => StopRing();
            // The default value true never raises OnShowScrimChanged, so this call applies it; it
            // must follow InitializeComponent, which creates Scrim.
            SyncScrim();
        }

        private static void OnShowScrimChanged(global::Microsoft.UI.Xaml.DependencyObject d,
            global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            // The callback is static and shared, so the instance is recovered from the sender
            // before syncing.
            if (d is SwPageLoader s) s.SyncScrim();
        }

        private void OnVisibilityChanged(global::Microsoft.UI.Xaml.DependencyObject sender,
            global::Microsoft.UI.Xaml.DependencyProperty dp) => SyncRing();

        private void SyncScrim()
        {
            // Returns quietly if the named Scrim element does not exist, such as before the markup
            // is loaded.
            if (Scrim == null) return;
            Scrim.Visibility = ShowScrim
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private void SyncRing()
        {
            if (LoaderRing == null) return;
            // Only Visible activates the ring, so Visibility of Collapsed sets IsActive to false.
            LoaderRing.IsActive = this.Visibility == global::Microsoft.UI.Xaml.Visibility.Visible;
        }

        private void StopRing()
        {
            if (LoaderRing != null) LoaderRing.IsActive = false;
        }
    }
}
