/*
 * Session ids are new GUIDs written as 32 hex digits with no hyphens.
 */
using System;

namespace ValralioNet
{
    public sealed class SessionIdProvider
    {
        public static SessionIdProvider Current { get; } = new SessionIdProvider();

        public string CreateNewSessionId() => Guid.NewGuid().ToString("N");
    }
}
