namespace lanneren.Services
{
    public enum TrialUpsellPromptKind
    {
        FirstWin = 0,
        LessThan24h = 1,
        Winback = 2,
        WinbackNoCoupon = 3,
    }
}
