using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ValralioNet
{
    [Flags]
    public enum ValralioAudioPlayerAgentPlaylistFlags
    {
        None = 0,
        LocalPlayQueue = 1,
        MultiSelected = 2,
        Shuffle = 4,
    }

    /// <summary>
    /// The playlist as the foreground app sends it: the server and its play queue, or the
    /// containers of a play queue built on the device, with the track to start at.
    /// </summary>
    [DataContract]
    public sealed class ValralioAudioPlayerAgentPlaylistDefinition
    {
        [DataMember] public string CurrentTrackTag { get; set; }
        [DataMember] public ValralioAudioPlayerAgentPlaylistFlags Flags { get; set; }
        [DataMember] public Uri MostRecentActiveConnectionUri { get; set; }
        [DataMember] public List<string> MultiSelectedItems { get; set; }
        [DataMember] public string OriginatingContainerAddress { get; set; }
        [DataMember] public TimeSpan PlayProgress { get; set; }
        [DataMember] public int PlayQueueId { get; set; }
        [DataMember] public RepeatType RepeatType { get; set; }
        [DataMember] public ValralioServer Server { get; set; }
        [DataMember] public string ServerId { get; set; }
        [DataMember] public int ShuffleSeed { get; set; }

        public bool IsLocalPlayQueue => Flags.HasFlag(ValralioAudioPlayerAgentPlaylistFlags.LocalPlayQueue);
        public bool IsMultiSelectedPQ => Flags.HasFlag(ValralioAudioPlayerAgentPlaylistFlags.MultiSelected);
        public bool MustShuffle => Flags.HasFlag(ValralioAudioPlayerAgentPlaylistFlags.Shuffle);
    }
}
