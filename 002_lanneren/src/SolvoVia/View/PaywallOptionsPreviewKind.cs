namespace lanneren.SolvoVia.View
{
    public enum PaywallOptionsPreviewKind
    {
        Pro = 0,
        System = 1,
    }
}
