using System.Net.NetworkInformation;

namespace Talvivex.Sharing;

/// <summary>Reads reachability from the machine's network interfaces: some interface other than loopback is up.</summary>
public sealed class InternetReachability : IInternetReachabilityProvider
{
    public static IInternetReachabilityProvider Shared { get; } = new InternetReachability();

    private InternetReachability()
    {
    }

    public bool HasInternetConnection
    {
        get
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(network =>
                    network.OperationalStatus == OperationalStatus.Up
                    && network.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            }
            catch (NetworkInformationException)
            {
                // When the interfaces can't be read, the upload is tried and its own error decides.
                return true;
            }
        }
    }
}
