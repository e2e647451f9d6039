/*
 * Handles one voice command per run. It reads the command from the app service trigger, turns
 * nextTrack and previousTrack into skip messages for the background audio player, and reports
 * success or failure back with a text that is both shown and spoken. Any other command is reported
 * as a failure and sends no message.
 */
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.VoiceCommands;
using Windows.Foundation.Collections;
using Windows.Media.Playback;
using Valralio.Library;
using ValralioNet;

namespace Valralio.Tasks
{
    /// <summary>
    /// Answers the app's voice commands: the next and previous track are passed to the background
    /// audio player as the foreground's skip messages.
    /// </summary>
    internal sealed class VoiceCommandBackgroundTask : BackgroundTask
    {
        protected override string Name => "VoiceCommand";
        protected override string EntryPoint => "Valralio.Tasks.VoiceCommandTaskRunner";
        protected override LogIdentifier LogIdentifier => LogIdentifier.VoiceCommandTaskRunner;
        protected override bool ReadServerManagerStateDuringInitialization => false;

        protected override async Task RunTaskAsync(IBackgroundTaskInstance taskInstance)
        {
            // The cast has no check: trigger details of another type throw InvalidCastException.
            var connection = VoiceCommandServiceConnection.FromAppServiceTriggerDetails((AppServiceTriggerDetails) taskInstance.TriggerDetails);
            var command = await connection.GetVoiceCommandAsync().ConfigureAwait(false);
            ValralioTrace.Info("[{0}] - Voice command {1}", GetType().Name, command.CommandName);

            // Example: "nextTrack" gives SkipNext with its text. An unknown name gives a null code
            // and the apology, which leads to ReportFailureAsync below.
            var (code, text) = command.CommandName switch
            {
                "nextTrack" => (NonLocalizedText.SkipNext, "Playing the next track"),
                "previousTrack" => (NonLocalizedText.SkipPrevious, "Playing the previous track"),
                _ => (null, "Sorry, I can't do that"),
            };
            var response = VoiceCommandResponse.CreateResponse(new VoiceCommandUserMessage { DisplayMessage = text, SpokenMessage = text });

            if (code == null)
            {
                await connection.ReportFailureAsync(response).ConfigureAwait(false);
                return;
            }

            // The skip code is the key and the value is left empty. The message is sent before
            // success is reported, and nothing waits for the player to act on it.
            BackgroundMediaPlayer.SendMessageToBackground(new ValueSet { { code, string.Empty } });
            await connection.ReportSuccessAsync(response).ConfigureAwait(false);
        }
    }
}
