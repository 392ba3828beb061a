using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

// Settings page members its parts call under other names or that only their callers name.
public sealed partial class SettingsV
{
    /// <summary>One bar of a theme tile's miniature (the structure pill; a share of its 64 px).</summary>
    private static Microsoft.UI.Xaml.Shapes.Rectangle MiniLine(Brush brush, double height = 3, double share = 0.2)
        => MakeStructurePill(brush, height, share);

    private bool _applyingCockpitPreset;

    private void QueueLicenseUiRefresh() => OnLicenseStateChanged(this, System.EventArgs.Empty);

    /// <summary>A Basic step changed state: the guardian's quarantine line follows it.</summary>
    private void OnOptimizeStepUi(object sender, System.EventArgs e) => DispatcherQueue.TryEnqueue(SyncGuardianQuarantine);

    private Task PaintBadgePreviewAsync(int mode) => RefreshBadgePreviewAsync(mode);

    private sealed record PickerRow(CheckBox Check, string Content);

    /// <summary>
    /// The profile-switch form of the section picker: rows carry their box and section id. With
    /// enableMissing every section stays selectable; without it, PRO sections lock without PRO.
    /// </summary>
    private static (StackPanel Panel, List<PickerRow> Rows) SectionPicker(
        IReadOnlyList<string> sections, IEnumerable<string> ticked, bool enableMissing)
    {
        var (panel, boxes) = SectionPicker((IEnumerable<string>)sections, ticked, lockProWithoutPro: !enableMissing);
        return (panel, boxes.Select(b => new PickerRow(b.box, b.id)).ToList());
    }

    /// <summary>A confirmation before a step that replaces settings: true only for the primary button.</summary>
    private async Task<bool> ConfirmEditBlockerDialog(string body, string title, string primary = null)
    {
        var dialog = Dialog(title, new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
            primary ?? P("setauto_continue", "Kontynuuj"));
        // Enter must not confirm a step that replaces settings.
        dialog.DefaultButton = ContentDialogButton.None;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private void InfoDialog(string text) => ShowProfileMessage(text);

    /// <summary>After pins were changed as a set, the pin boxes show the stored pins again.</summary>
    private void CockpitPresetRefresh()
    {
        if (CockpitTrayPinsPanel == null) return;
        _updatingCockpitPins = true;
        try
        {
            foreach (var box in CockpitTrayPinsPanel.Children.OfType<CheckBox>())
                if (box.Tag is string id) box.IsChecked = lanneren.Core.CockpitTrayPinManager.IsPinned(id);
        }
        finally { _updatingCockpitPins = false; }
    }
}
