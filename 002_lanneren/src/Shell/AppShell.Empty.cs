using Microsoft.UI.Xaml.Controls;

namespace lanneren.Shell;

public sealed partial class AppShell : UserControl
{
}
