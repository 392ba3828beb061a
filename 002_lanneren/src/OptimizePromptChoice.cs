namespace lanneren
{
    public enum OptimizePromptChoice
    {
        Cancel = 0,
        No = 1,
        Yes = 2,
    }
}
