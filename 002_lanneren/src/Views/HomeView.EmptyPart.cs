using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Services;
using System.Net.Http;
namespace lanneren.Views;

public sealed partial class HomeView : UserControl
{
}
