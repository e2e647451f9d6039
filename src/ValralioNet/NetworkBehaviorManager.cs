/*
 * Classifies the internet connection profile: None when there is no profile, Cellular for WWAN,
 * Wifi for WLAN, and Ethernet for anything else.
 */
using Windows.Networking.Connectivity;

namespace ValralioNet
{
    public static class NetworkBehaviorManager
    {
        public static NetworkType GetConnectionType()
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile == null)
                return NetworkType.None;
            if (profile.IsWwanConnectionProfile)
                return NetworkType.Cellular;
            return profile.IsWlanConnectionProfile ? NetworkType.Wifi : NetworkType.Ethernet;
        }
    }
}
