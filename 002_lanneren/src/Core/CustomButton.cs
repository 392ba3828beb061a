using Microsoft.UI.Xaml.Controls;

namespace lanneren.Core
{
    /// <summary>The plain button the debug strip of the games page places as core:CustomButton.</summary>
    public sealed class CustomButton : Button
    {
    }
}
