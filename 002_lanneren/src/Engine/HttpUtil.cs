using System.Net.Http;

namespace lanneren.Engine;

/// <summary>Plain HTTP helpers for the installers: a client with the program's user agent and a GET of a text file (address through ApiAddress).</summary>
internal static class HttpUtil
{
    private static readonly HttpClient Shared = NewClient("LanneRen");

    public static HttpClient NewClient(string user, int timeoutSeconds = 60)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(string.IsNullOrWhiteSpace(user) ? "LanneRen" : user);
        return http;
    }

    public static Task<string> GetStringAsync(string url) => Shared.GetStringAsync(ApiAddress.Resolve(url));
}
