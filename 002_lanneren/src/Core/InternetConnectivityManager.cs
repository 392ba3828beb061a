using System.Net.NetworkInformation;

namespace lanneren.Core;

/// <summary>Whether this machine has a network connection.</summary>
internal sealed class InternetConnectivityManager
{
    public static InternetConnectivityManager Current { get; } = new();

    /// <summary>True when a network connection is up.</summary>
    public Task<bool> EnsureMachineOnlineAsync()
    {
        try { return Task.FromResult(NetworkInterface.GetIsNetworkAvailable()); }
        catch (NetworkInformationException) { return Task.FromResult(false); }
    }
}
