using System.Runtime.Serialization;

namespace Valralio.Tasks
{
    /// <summary>
    /// Tells the foreground app which track is current: its play queue item id and tag.
    /// </summary>
    [DataContract]
    internal sealed class TrackIdentifierImpl
    {
        [DataMember] public string PlayQueueItemId { get; set; }
        [DataMember] public string Tag { get; set; }
    }
}
