using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using System.Windows;

namespace lanneren.Views
{
    public sealed partial class AboutV : Microsoft.UI.Xaml.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged, lanneren.Core.ITrayRestorable
    {
        
    }
}
