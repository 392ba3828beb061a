/*
 * Builds four localized action buttons for the home view. Each factory passes one string from
 * Langs.lang to CreateLabeledButton, which reads that string once, when the button is created.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Properties;
using Langs = lanneren.Properties.Langs;
using System;
using Windows.ApplicationModel.DataTransfer;
using static System.Net.Mime.MediaTypeNames;


namespace lanneren.Views;


public sealed partial class HomeView : UserControl
{
    // Action buttons whose label is bound once to a localized string
    private static Microsoft.UI.Xaml.Controls.Button CreateLabeledButton(string label)
    {
        // Each call makes a new TextBlock and Button, so every caller gets its own instance, since
        // a WinUI element can have only one parent.
        var labelBlock = new TextBlock { Text = label };
        return new Microsoft.UI.Xaml.Controls.Button { Content = labelBlock };
    }

    /// <summary>
    /// These factories use no view state, and no click handler is attached here.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Button CreateAutostartButton() => CreateLabeledButton(Langs.lang.cockpit_app_autostart_short);

    private static Microsoft.UI.Xaml.Controls.Button CreateMobileServerButton() => CreateLabeledButton(Langs.lang.MobileBtnServer);

    private static Microsoft.UI.Xaml.Controls.Button CreateOptimizeProButton() => CreateLabeledButton(Langs.lang.OptimizePro);

    private static Microsoft.UI.Xaml.Controls.Button CreateRealTimeOptimizeButton() => CreateLabeledButton(Langs.lang.RealTimeOptimize);
}
