/*
 * Holds fixed, fully opaque colours for the System Status tile's states and a culture-aware
 * formatter. The formatter turns a percentage into a signed one-decimal string, adding "+" for
 * zero and positive values, so 1.24 becomes "+1.2%", while negative values keep their own minus
 * sign.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Fleck;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using QRCoder;
using lanneren.Models;
using WinRT.Interop;
using Windows.Graphics;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class HomeView : UserControl
    {
        // --- System Status tile state colours ---
        private static readonly Windows.UI.Color StatusOn    = Windows.UI.Color.FromArgb(255, 61, 220, 106);  // #3DDC6A green
        /// <summary>
        /// All three colours use alpha 255, so every state is drawn fully opaque.
        /// </summary>
        private static readonly Windows.UI.Color StatusStale = Windows.UI.Color.FromArgb(255, 217, 160, 33);  // #D9A021 amber
        /// <summary>
        /// Static readonly fields are created once per type, so every HomeView instance shares
        /// these Color values.
        /// </summary>
        private static readonly Windows.UI.Color StatusOff   = Windows.UI.Color.FromArgb(255, 229, 72, 77);   // #E5484D red

        // Signed percentage formatter with one decimal (e.g. "+1.2%").
        internal static string huh(double p, System.Globalization.CultureInfo c) => (p >= 0 ? "+" : "") + p.ToString("0.0", c) + "%";

    }
}
