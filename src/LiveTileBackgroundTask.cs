/*
 * Connects to the primary server and fetches /library/recentlyAdded. It then replaces the
 * application tile's queued notifications with up to five peek tiles, one per item, each holding a
 * 150 by 150 photo and the item's title. The tile is left untouched when no server is saved or
 * when the request throws ValralioException.
 */
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Valralio.Library;
using ValralioNet;

namespace Valralio.Tasks
{
    /// <summary>
    /// Shows the primary server's recently added items on the app's tile, up to five, one
    /// notification each.
    /// </summary>
    internal sealed class LiveTileBackgroundTask : BackgroundTask
    {
        private static readonly MediaResolution TileResolution = new MediaResolution { X = 150, Y = 150 };

        protected override string Name => "LiveTile";
        protected override string EntryPoint => "Valralio.Tasks.LiveTileTaskRunner";
        protected override LogIdentifier LogIdentifier => LogIdentifier.LiveTileTaskRunner;

        protected override async Task RunTaskAsync(IBackgroundTaskInstance taskInstance)
        {
            var client = await ConnectToPrimaryServerAsync().ConfigureAwait(false);
            if (client == null)
                return;

            ValralioContainer recentlyAdded;
            try
            {
                recentlyAdded = await client.GetContainerAsync("/library/recentlyAdded", BackgroundTaskCancellationToken).ConfigureAwait(false);
            }
            catch (ValralioException ex)
            {
                ValralioTrace.Error("[{0}] - {1} getting recently added items: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                return;
            }

            var updater = TileUpdateManager.CreateTileUpdaterForApplication();
            // Queueing lets the tile cycle through several notifications. Clearing first drops the
            // previous run's tiles so old and new items don't mix.
            updater.EnableNotificationQueue(true);
            updater.Clear();

            foreach (var item in recentlyAdded.Children.Take(5))
            {
                var content = new XmlDocument();
                // SecurityElement.Escape keeps quotes, ampersands and angle brackets in titles and
                // URIs from breaking the XML. When an item has no photo URI, the ?. yields null,
                // Escape returns null, and the src attribute ends up empty.
                content.LoadXml("<tile><visual><binding template=\"TileSquare150x150PeekImageAndText04\">" +
                    $"<image id=\"1\" src=\"{SecurityElement.Escape(item.GetPhotoTranscodeUri(TileResolution, new[] { "thumb", "art" })?.ToString())}\" />" +
                    $"<text id=\"1\">{SecurityElement.Escape(item.GetTitle())}</text></binding></visual></tile>");
                updater.Update(new TileNotification(content));
            }
        }
    }
}
