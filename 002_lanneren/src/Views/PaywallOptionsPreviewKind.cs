namespace lanneren.Views
{
    public enum PaywallOptionsPreviewKind
    {
        Pro = 0,
        System = 1,
    }
}
