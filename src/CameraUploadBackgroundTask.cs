/*
 * Uploads each camera-roll picture created after the saved last-uploaded date to the primary
 * server as one PUT per file, oldest first. After each successful upload it saves that picture's
 * date, so the next run starts after the last picture sent. The run ends at the first
 * ValralioException or when the task is cancelled. The saved date then still names the last
 * picture that got through.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Valralio.Library;
using ValralioNet;

namespace Valralio.Tasks
{
    /// <summary>
    /// Uploads the camera roll's pictures that are newer than the last one uploaded to the
    /// primary server, oldest first.
    /// </summary>
    internal sealed class CameraUploadBackgroundTask : BackgroundTask
    {
        protected override string Name => "CameraUpload";
        protected override string EntryPoint => "Valralio.Tasks.CameraUploadTaskRunner";
        protected override LogIdentifier LogIdentifier => LogIdentifier.CameraUploadTaskRunner;

        protected override async Task RunTaskAsync(IBackgroundTaskInstance taskInstance)
        {
            var client = await ConnectToPrimaryServerAsync().ConfigureAwait(false);
            if (client == null)
                return;

            var token = BackgroundTaskCancellationToken;
            var lastUploaded = Preferences.Current.CameraUploadLastUploadedDate;
            var pictures = await KnownFolders.CameraRoll.GetFilesAsync().ConfigureAwait(false);

            // Oldest-first order matters because the saved date moves forward one picture at a
            // time. If a later picture fails, it stays after the saved date and the next run picks
            // it up again.
            foreach (var picture in pictures.Where(p => p.DateCreated > lastUploaded).OrderBy(p => p.DateCreated).ThenBy(p => p.Name))
            {
                // Cancellation is checked before each picture, so a cancelled run leaves the
                // current picture and every later one unsent and their dates unsaved.
                if (token.IsCancellationRequested)
                {
                    ValralioTrace.Info("[{0}] - Cancelled before {1}", GetType().Name, picture.Name);
                    return;
                }

                // Only ValralioException is caught here; any other exception type propagates out
                // of RunTaskAsync to the caller.
                try
                {
                    using var content = new StreamContent(File.OpenRead(picture.Path));
                    await client.PutAsync("/uploads/" + Uri.EscapeDataString(picture.Name), content, token).ConfigureAwait(false);
                }
                catch (ValralioException ex)
                {
                    ValralioTrace.Error("[{0}] - {1} uploading {2}: {3}", GetType().Name, ex.GetInnerExceptionChainText(), picture.Name, ex.Message);
                    return;
                }

                // The date is saved only after the PUT returns. With no saved date the stored
                // ticks are 0, the earliest DateTimeOffset, so every picture qualifies.
                Preferences.Current.CameraUploadLastUploadedDate = picture.DateCreated;
                ValralioTrace.Info("[{0}] - Uploaded {1}", GetType().Name, picture.Name);
            }
        }
    }
}
