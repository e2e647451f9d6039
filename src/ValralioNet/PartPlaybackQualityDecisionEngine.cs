using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValralioNet
{
    /// <summary>
    /// Decides how a part is fetched; asks before using a cellular connection.
    /// </summary>
    public sealed class PartPlaybackQualityDecisionEngine
    {
        private readonly Func<NetworkType, Task<NetworkUsageOptIn>> askForNetworkUsage;

        public PartPlaybackQualityDecisionEngine(Func<NetworkType, Task<NetworkUsageOptIn>> askForNetworkUsage)
        {
            this.askForNetworkUsage = askForNetworkUsage;
        }

        /// <summary>
        /// Null when the use of a cellular connection is refused.
        /// </summary>
        public async Task<PartPlaybackQualityDecision> ChooseQualityAsync(MediaPartChoice choice)
        {
            var networkType = NetworkBehaviorManager.GetConnectionType();
            if (networkType == NetworkType.Cellular && !choice.Part.Item.IsLocallySyncedItem() &&
                await askForNetworkUsage(networkType).ConfigureAwait(false) != NetworkUsageOptIn.Allowed)
                return null;

            return new PartPlaybackQualityDecision(choice);
        }
    }

    public sealed class PartPlaybackQualityDecision
    {
        private readonly MediaPartChoice choice;

        internal PartPlaybackQualityDecision(MediaPartChoice choice)
        {
            this.choice = choice;
        }

        private ValralioClient Client => choice.Part.Item.Client;

        /// <summary>
        /// Asks the server whether the part can be played the chosen way; synced parts need no
        /// server.
        /// </summary>
        public async Task CheckServerMediaDecisionAsync(ValralioPart part, string sessionId)
        {
            if (part.Item.IsLocallySyncedItem())
                return;

            var answer = await Client.GetXmlAsync($"/music/:/transcode/universal/decision?part={Uri.EscapeDataString(part.Key)}&directPlay={(choice.DirectPlay ? 1 : 0)}&session={sessionId}", CancellationToken.None).ConfigureAwait(false);
            var decision = new ServerMediaDecision((string) answer.Attribute("directPlay") == "1", (string) answer.Attribute("transcode") == "1");
            if (choice.DirectPlay ? decision.CanDirectPlay : decision.CanTranscode)
                return;

            throw new ValralioServerMediaDecisionErrorException($"The server can't {(choice.DirectPlay ? "play" : "transcode")} {part.Key}", decision);
        }

        public Task<Uri> GetMediaSourceAsync(string sessionId)
        {
            var key = choice.Part.Key;
            return Task.FromResult(choice.DirectPlay ? Client.GetUri(key) : Client.GetUri($"/music/:/transcode/universal/start?part={Uri.EscapeDataString(key)}&session={sessionId}"));
        }

        /// <summary>
        /// For a synced part: its file's path in sync storage, with the client.
        /// </summary>
        public Task<Tuple<Uri, ValralioClient>> GetMediaSourceAndClientAsync()
        {
            return Task.FromResult(Tuple.Create(new Uri(choice.Part.File, UriKind.Relative), Client));
        }
    }
}
