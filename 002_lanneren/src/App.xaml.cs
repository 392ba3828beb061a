using Microsoft.UI.Xaml;

namespace lanneren;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }
}
