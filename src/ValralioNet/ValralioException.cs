using System;

namespace ValralioNet
{
    public class ValralioException : Exception
    {
        public ValralioException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The server refused the requested way of playing a part. MediaDecision tells what it allows;
    /// IsFatal when it can neither play nor transcode the part.
    /// </summary>
    public sealed class ValralioServerMediaDecisionErrorException : ValralioException
    {
        public ValralioServerMediaDecisionErrorException(string message, ServerMediaDecision mediaDecision)
            : base(message)
        {
            MediaDecision = mediaDecision;
        }

        public ServerMediaDecision MediaDecision { get; }
        public bool IsFatal => !MediaDecision.CanDirectPlay && !MediaDecision.CanTranscode;
    }
}
