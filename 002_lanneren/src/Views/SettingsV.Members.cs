namespace lanneren.Views
{
    // The hand-written members that stood in SettingsV.xaml.g.cs beside the XAML compiler's Connect/x:Bind output.
    public sealed partial class SettingsV
    {
        static SettingsV()
        {
            unchecked
            {
                AppBgNewId = new string(new char[]
                {
                    (char)(164521452u ^ 164521375u),
                    (char)(244411017u ^ 244411116u),
                    (char)(1383254135u ^ 1383254019u),
                    (char)(1898970632u ^ 1898970748u),
                    (char)(534793425u ^ 534793400u),
                    (char)(478222293u ^ 478222267u),
                    (char)(214840331u ^ 214840428u),
                    (char)(1512706983u ^ 1512707028u),
                    (char)(874338515u ^ 874338558u),
                    (char)(1840970987u ^ 1840970890u),
                    (char)(1341670467u ^ 1341670451u),
                    (char)(411189761u ^ 411189873u),
                    (char)(1044269816u ^ 1044269781u),
                    (char)(1090286276u ^ 1090286246u),
                    (char)(1554542273u ^ 1554542246u),
                });
                ProfilesNewId = new string(new char[]
                {
                    (char)(932635634u ^ 932635521u),
                    (char)(1441467605u ^ 1441467568u),
                    (char)(548067258u ^ 548067278u),
                    (char)(496456917u ^ 496456865u),
                    (char)(1690957262u ^ 1690957223u),
                    (char)(1139567100u ^ 1139566994u),
                    (char)(544880846u ^ 544880809u),
                    (char)(1779211684u ^ 1779211735u),
                    (char)(551273773u ^ 551273728u),
                    (char)(96522367u ^ 96522255u),
                    (char)(1807116477u ^ 1807116495u),
                    (char)(1754441490u ^ 1754441597u),
                    (char)(890831629u ^ 890831723u),
                    (char)(732184365u ^ 732184388u),
                    (char)(1900825485u ^ 1900825569u),
                    (char)(940442808u ^ 940442845u),
                    (char)(1842573712u ^ 1842573795u),
                });
                GuardianNewId = new string(new char[]
                {
                    (char)(1200275952u ^ 1200275843u),
                    (char)(1263533321u ^ 1263533420u),
                    (char)(589465517u ^ 589465561u),
                    (char)(1827447828u ^ 1827447904u),
                    (char)(1429211206u ^ 1429211183u),
                    (char)(341977121u ^ 341977167u),
                    (char)(524996992u ^ 524997095u),
                    (char)(1279537339u ^ 1279537352u),
                    (char)(2067782029u ^ 2067782048u),
                    (char)(671570954u ^ 671571053u),
                    (char)(2101914074u ^ 2101914031u),
                    (char)(1466980408u ^ 1466980441u),
                    (char)(145818387u ^ 145818465u),
                    (char)(1820625290u ^ 1820625390u),
                    (char)(1145485647u ^ 1145485606u),
                    (char)(675412327u ^ 675412230u),
                    (char)(535599459u ^ 535599373u),
                });
            }
            ShortcutPreviewIds = new string[] { "browser", "uninstaller", "disk-analyzer", "ram-cleaner" };
        }

        internal static global::Microsoft.UI.Xaml.Controls.Border MakeConceptPill(global::Microsoft.UI.Xaml.Media.Brush fill)
        {
            return new global::Microsoft.UI.Xaml.Controls.Border
            {
                Background = fill,
                Width = 8,
                Height = 4,
                CornerRadius = new global::Microsoft.UI.Xaml.CornerRadius(2),
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center
            };
        }

        internal static global::Microsoft.UI.Xaml.Shapes.Rectangle MakeStructurePill(
            global::Microsoft.UI.Xaml.Media.Brush fill, double height, double share)
        {
            return new global::Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Fill = fill,
                Height = height,
                RadiusX = height / 2.0,
                RadiusY = height / 2.0,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Left,
                Width = 64 * share
            };
        }

        private void OnLicenseStateChanged(object sender, global::System.EventArgs e)
        {
            base.DispatcherQueue.TryEnqueue(() =>
            {
                if (_licenseStamp.Changed(AppCurrent, ""))
                    SettingLoad(this, new global::Microsoft.UI.Xaml.RoutedEventArgs());
            });
        }

        private void OnSettingsChanged(object sender, global::System.EventArgs e)
        {
            base.DispatcherQueue.TryEnqueue(ReloadSettings);
        }

        private void ReloadSettings()
        {
            SettingLoad(this, new global::Microsoft.UI.Xaml.RoutedEventArgs());
        }

        private void EndCockpitPinsUpdate()
        {
            _updatingCockpitPins = false;
        }

        private sealed class ThemeTile
        {
            public required string Id;
            public required global::Microsoft.UI.Xaml.Controls.Button Button;
            public required global::Microsoft.UI.Xaml.Controls.Border Frame;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Bg;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Panel;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Card;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Acc;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Fg;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Muted;
            public required global::Microsoft.UI.Xaml.Controls.FontIcon Mark;
            public bool Hover;
        }

    }
}
