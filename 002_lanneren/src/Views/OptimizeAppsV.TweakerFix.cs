/*
 * Fetches the instruction lines for one item from AppTweakCatalog on a thread-pool thread. Back on
 * the UI thread, it replaces the children of Instruction_List with one wrapped TextBlock per
 * non-blank line. Each block pairs a bold white number with the line text, and the loading
 * indicator is hidden once the list is rebuilt.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV
{
    /// <summary>
    /// Rebuilds the numbered instruction list for the item with this id, in the app's language (its
    /// language setting, App.language), sent as two letters ("pl"/"en") as the other API calls send
    /// it. A cancelled token leaves the current list untouched.
    /// </summary>
    private async Task RunTweakerFixByIdAsync(string id, CancellationToken token)
    {
        // Without the list control the method returns at once, leaving the loading indicator as it
        // is.
        if (Instruction_List == null) return;

        var dlLang = IsPl() ? "pl" : "en";

        string[] instructions;
        try
        {
            // The token only stops the work from starting; a load that is already running
            // finishes, and the check after the try discards its result. A null result becomes an
            // empty array.
            instructions = await Task.Run(() => AppTweakCatalog.LAT_LoadLines_Anticheat_Details(id, dlLang), token)
                .ConfigureAwait(true) ?? Array.Empty<string>();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            instructions = Array.Empty<string>();
        }

        if (token.IsCancellationRequested) return;

        Instruction_List.Children.Clear();
        // Numbering counts only non-blank lines, so ["a", " ", "b"] renders "1. a" and "2. b".
        var idx = 1;
        foreach (var instruction in instructions)
        {
            if (string.IsNullOrWhiteSpace(instruction)) continue;

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Colors.LightGray),
                FontSize = 14,
                Margin = new Thickness(10, 10, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Only the number run sets white; the text run keeps the block's light gray
            // foreground.
            textBlock.Inlines.Add(new Run { Text = idx + ". ", FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) });
            textBlock.Inlines.Add(new Run { Text = instruction, FontWeight = Microsoft.UI.Text.FontWeights.Normal });

            Instruction_List.Children.Add(textBlock);
            idx++;
        }

        // Po załadowaniu — ukryj GIF i pokaż instrukcje.
        if (loadinginstruction != null) loadinginstruction.Visibility = Visibility.Collapsed;
        Instruction_List.Visibility = instructions.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
