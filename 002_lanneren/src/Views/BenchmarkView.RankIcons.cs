/*
 * Sets the six static members of the nested RankIcons class to short string values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Services;
using Windows.Storage.Pickers;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    private static partial class RankIcons
    {
        /// <summary>
        /// Runs once, before any static member of RankIcons is first read, so readers always see
        /// these values.
        /// </summary>
        static RankIcons()
        {
            Trophy = "NT";
            Upload = "ES";
            Eye    = "DL";
            Trash  = "Co";
            User   = "Us";
            Chart  = "Uh-oh";
        }
    }
}
