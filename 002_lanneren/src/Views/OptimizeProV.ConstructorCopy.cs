/*
 * Defines the control's constructor. InitializeComponent loads the markup, which calls Connect for
 * each connection id and fills the element fields and handlers.
 */
using H.NotifyIcon;
using H.NotifyIcon.Core;
using System.Text.Json;
using RAMSPDToolkit;
using RAMSPDToolkit.I2c;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV : UserControl
    {
        public OptimizeProV()
        {
            this.InitializeComponent();
        }
    }
}
