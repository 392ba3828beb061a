/*
 * Shows a short, silent Windows toast with a title and one line of text, swallowing any failure so
 * callers never see an exception.
 */
using Microsoft.Windows.AppNotifications;

namespace lanneren.Services;

internal static class FriendsToast
{
    internal static void Show(string title, string line)
    {
        try
        {
            var xml = new Windows.Data.Xml.Dom.XmlDocument();
            // Title and line are added below as text nodes rather than concatenated into this XML,
            // so markup characters in them stay literal.
            xml.LoadXml(
                "<toast duration=\"short\">" +
                "<visual><binding template=\"ToastGeneric\"><text></text><text></text></binding></visual>" +
                "<audio silent=\"true\" /></toast>");
            var texts = xml.GetElementsByTagName("text");
            // If the template somehow yields fewer than two text elements, the toast is shown
            // without any text.
            if (texts.Length >= 2)
            {
                texts.Item(0).AppendChild(xml.CreateTextNode(title));
                texts.Item(1).AppendChild(xml.CreateTextNode(line));
            }

            // A notifier is created with an explicit app id on every call, and nothing is cached
            // between toasts.
            Windows.UI.Notifications.ToastNotificationManager
                .CreateToastNotifier("MelteRa.LanneRen")
                .Show(new Windows.UI.Notifications.ToastNotification(xml));
        }
        catch { }
    }
}
