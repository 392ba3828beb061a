namespace lanneren.Views;

/// <summary>Repaints a themed dropdown after its items were refilled while its menu was open.</summary>
internal static class SupersampledTextBoxHelper
{
    /// <summary>Re-selecting the current index refreshes the label without raising SelectionChanged.</summary>
    public static void RepaintOpenedCombo(GameDropList? list)
    {
        if (list is null) return;
        list.SetSelectedIndex(list.SelectedIndex, raise: false);
        list.InvalidateArrange();
    }
}
