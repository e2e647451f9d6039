/*
 * Data contract for what the system media transport controls display and enable: playback type and
 * status, title, subtitle, thumbnail, which buttons are enabled, and repeat mode. Every one of the
 * eleven properties is a DataMember, so all of them travel when the object is serialized.
 */
using System;
using System.Runtime.Serialization;
using Windows.Media;

namespace ValralioNet
{
    /// <summary>
    /// What the transport controls show, as the foreground app sends it in MediaControlsUpdate.
    /// </summary>
    [DataContract]
    public sealed class SystemMediaTransportControlsInfo
    {
        [DataMember] public MediaPlaybackType MediaType { get; set; }
        [DataMember] public MediaPlaybackStatus Status { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Subtitle { get; set; }
        [DataMember] public Uri Thumbnail { get; set; }
        [DataMember] public bool IsPreviousEnabled { get; set; }
        [DataMember] public bool IsNextEnabled { get; set; }
        [DataMember] public bool IsStepBackwardEnabled { get; set; }
        [DataMember] public bool IsStepForwardEnabled { get; set; }
        [DataMember] public bool IsStopEnabled { get; set; }
        [DataMember] public RepeatType RepeatState { get; set; }
    }
}
