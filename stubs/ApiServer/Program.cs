namespace ApiServer;

public static class Program
{
    /// <summary>
    /// ApiServer [port]: serves on 127.0.0.1 and prints the base address for the app's ApiAddress
    /// setting; stops on Enter (without a console input, when the process is ended).
    /// </summary>
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 0;
        using var server = new ApiServer(port);
        server.Start();
        Console.WriteLine(server.BaseAddress);
        if (Console.ReadLine() == null)
            Thread.Sleep(Timeout.Infinite);
    }
}
