namespace lanneren.Views.Controls
{
    public enum SparklineChartMode
    {
        Temperature = 0,
        Percent = 1,
    }
}
