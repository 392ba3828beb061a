namespace lanneren.Engine.Windows
{
    public enum OptimizePromptChoice
    {
        Cancel = 0,
        No = 1,
        Yes = 2,
        Back = 3,
    }
}
