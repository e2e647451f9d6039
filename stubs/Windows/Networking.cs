// Stand-in for the Windows runtime: Windows.Networking.Connectivity, read from the machine's own
// network interfaces.
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public sealed class ConnectionProfile
    {
        internal ConnectionProfile(NetworkInterfaceType type)
        {
            IsWlanConnectionProfile = type == NetworkInterfaceType.Wireless80211;
            IsWwanConnectionProfile = type == NetworkInterfaceType.Wwanpp || type == NetworkInterfaceType.Wwanpp2 || type == NetworkInterfaceType.Ppp;
        }

        public bool IsWlanConnectionProfile { get; }
        public bool IsWwanConnectionProfile { get; }
    }

    public static class NetworkInformation
    {
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add => NetworkChange.NetworkAddressChanged += (sender, args) => value(sender);
            remove { }
        }

        /// <summary>
        /// The first interface that is up, other than loopback; null when only loopback is up.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return up == null ? null : new ConnectionProfile(up.NetworkInterfaceType);
        }
    }
}
