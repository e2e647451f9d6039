/*
 * Enums shared by playback, sync and network code. Preferences stores enum values as integers, so
 * reordering members changes what saved settings read back.
 */
namespace ValralioNet
{
    public enum AppState
    {
        Active,
        Suspended,
    }

    public enum RepeatType
    {
        Unknown,
        None,
        One,
        All,
    }

    public enum NetworkType
    {
        Unknown,
        None,
        Ethernet,
        Wifi,
        Cellular,
    }

    public enum NetworkUsageOptIn
    {
        Allowed,
        Denied,
    }

    public enum ForceMediaDecision
    {
        Default,
        ForceSyncedMedia,
    }
}
