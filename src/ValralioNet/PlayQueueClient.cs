/*
 * Fetches a play queue by id, centred on an item. A null centeredItemId leaves center= empty in
 * the query, and includeRelated is sent as 1 or 0.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValralioNet
{
    public sealed class PlayQueueClient
    {
        private readonly ValralioClient client;

        public PlayQueueClient(ValralioClient client)
        {
            this.client = client;
        }

        public Task<ValralioContainer> GetPlayQueueAsync(int playQueueId, int? centeredItemId, bool includeRelated, CancellationToken cancellationToken)
        {
            return client.GetContainerAsync($"/playQueues/{playQueueId}?center={centeredItemId}&includeRelated={(includeRelated ? 1 : 0)}", cancellationToken);
        }
    }
}
