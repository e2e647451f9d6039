// Stand-in for the Windows runtime: the tile updater, its XML document, and the app-service and
// voice-command types. The tile and the voice command response are shown by printing them.
using System;
using System.Threading.Tasks;

namespace Windows.Data.Xml.Dom
{
    /// <summary>
    /// Windows has its own runtime class here; this one inherits System.Xml.XmlDocument, so every
    /// System.Xml member is available, and GetXml returns OuterXml.
    /// </summary>
    public sealed class XmlDocument : System.Xml.XmlDocument
    {
        public string GetXml() => OuterXml;
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public sealed class TileNotification
    {
        public TileNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }

    public static class TileUpdateManager
    {
        private static readonly TileUpdater updater = new TileUpdater();

        public static TileUpdater CreateTileUpdaterForApplication() => updater;
    }

    /// <summary>
    /// The app's tile: each change is printed.
    /// </summary>
    public sealed class TileUpdater
    {
        internal TileUpdater()
        {
        }

        public void EnableNotificationQueue(bool enable) => Console.WriteLine("Tile: notification queue {0}", enable ? "enabled" : "disabled");

        public void Clear() => Console.WriteLine("Tile: cleared");

        public void Update(TileNotification notification) => Console.WriteLine("Tile: {0}", notification.Content.GetXml());
    }
}

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// Windows gives this type no public constructor and no voice command name; here the host
    /// builds it from a command name, and GetVoiceCommandAsync hands that name back.
    /// </summary>
    public sealed class AppServiceTriggerDetails
    {
        /// <summary>
        /// The host's side: the details of an activation by a voice command.
        /// </summary>
        public AppServiceTriggerDetails(string voiceCommandName)
        {
            VoiceCommandName = voiceCommandName;
        }

        internal string VoiceCommandName { get; }
    }
}

namespace Windows.ApplicationModel.VoiceCommands
{
    public sealed class VoiceCommand
    {
        internal VoiceCommand(string commandName)
        {
            CommandName = commandName;
        }

        public string CommandName { get; }
    }

    public sealed class VoiceCommandUserMessage
    {
        public string DisplayMessage { get; set; }
        public string SpokenMessage { get; set; }
    }

    public sealed class VoiceCommandResponse
    {
        private VoiceCommandResponse(VoiceCommandUserMessage message)
        {
            Message = message;
        }

        public VoiceCommandUserMessage Message { get; }

        public static VoiceCommandResponse CreateResponse(VoiceCommandUserMessage userMessage) => new VoiceCommandResponse(userMessage);
    }

    public sealed class VoiceCommandServiceConnection
    {
        private readonly Windows.ApplicationModel.AppService.AppServiceTriggerDetails details;

        private VoiceCommandServiceConnection(Windows.ApplicationModel.AppService.AppServiceTriggerDetails details)
        {
            this.details = details;
        }

        public static VoiceCommandServiceConnection FromAppServiceTriggerDetails(Windows.ApplicationModel.AppService.AppServiceTriggerDetails triggerDetails)
        {
            return new VoiceCommandServiceConnection(triggerDetails);
        }

        public Task<VoiceCommand> GetVoiceCommandAsync() => Task.FromResult(new VoiceCommand(details.VoiceCommandName));

        public Task ReportSuccessAsync(VoiceCommandResponse response) => Report("success", response);

        public Task ReportFailureAsync(VoiceCommandResponse response) => Report("failure", response);

        private static Task Report(string outcome, VoiceCommandResponse response)
        {
            Console.WriteLine("Voice: {0}: \"{1}\" (spoken: \"{2}\")", outcome, response.Message.DisplayMessage, response.Message.SpokenMessage);
            return Task.CompletedTask;
        }
    }
}
