namespace lanneren;

/// <summary>The game/PRO pages' calls into the app (navigation by the old page names).</summary>
public partial class App
{
    /// <summary>Opens a shell page by its old name ("expertMode" = the PRO page).</summary>
    public void SelectPageByName(string name)
    {
        if (name == "expertMode") ResolveMainWindow()?.AppShell?.NavigateToOptimizePro();
    }

    /// <summary>The PRO page's old tab bar ("ProExtras", ...) is one page now: opening it is the selection.</summary>
    public void selecttabBarPages(string tab)
    {
        if (tab.StartsWith("Pro", StringComparison.Ordinal)) SelectPageByName("expertMode");
    }
}
