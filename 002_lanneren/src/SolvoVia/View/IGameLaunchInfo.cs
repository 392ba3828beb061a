namespace lanneren.SolvoVia.View
{
    public interface IGameLaunchInfo
    {
        string Id { get; }
        string Name { get; }
        string Exe { get; }
        string LaunchImageUrl { get; }
        string Function { get; }
        string PathRequired { get; }
        string PathSteam { get; }
        string ConfigCounter { get; }
    }
}
