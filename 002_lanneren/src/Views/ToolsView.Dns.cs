using System.Net;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    // "Find DNS server addresses": the addresses a site's name resolves to, shown in a tool window.
    public sealed partial class ToolsView : UserControl
    {
        private async Task ShowDnsResultsWindowAsync(string host)
        {
            IPAddress[] found;
            // A name that does not resolve (or a lookup error) shows the "nothing found" line.
            try { found = await Dns.GetHostAddressesAsync(host); }
            catch (Exception) { found = Array.Empty<IPAddress>(); }
            var dlg = ToolWindow("\uE968", T("Adresy DNS", "DNS addresses"), host, 420);
            var list = new StackPanel { Spacing = 4 };
            if (found.Length == 0) list.Children.Add(Muted(T("Nie znaleziono adresów dla " + host + ".", "No addresses found for " + host + ".")));
            foreach (IPAddress ip in found) list.Children.Add(Strong(ip.ToString()));
            dlg.SetBody(Card(list));
            dlg.AddButton("close", T("Zamknij", "Close"), FriendDialogWindow.Look.Primary);
            await dlg.ShowModalAsync();
        }
    }
}
