namespace lanneren.SolvoVia.View.Controls
{
    public enum SparklineChartMode
    {
        Temperature = 0,
        Percent = 1,
    }
}
