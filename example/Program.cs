// The host's part: activates a background task by its entry point, as the Windows host does,
// prints each message that the task sends to the foreground, and reads the foreground's messages
// and the host's own lines (!ended, !button, !state, !run, !cancel) from standard input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Windows.Media;
using Windows.Media.Playback;

if (args.Length == 0)
{
    // Prints usage to standard error and exits with code 2 when no entry point is given.
    Console.Error.WriteLine("usage: example <entry point> [voice command name]");
    return 2;
}

// Entry points are resolved as type names inside this assembly.
var tasks = Assembly.Load("Valralio.Tasks");
// Holds the MessageId of each reply that has come back, so the default case can wait for the reply
// to its own message.
var replies = new ConcurrentDictionary<string, bool>();
var lastMessage = DateTime.UtcNow;

// Prints every key of a task message except MessageId, records that id as replied, and refreshes
// lastMessage, which the settle wait below reads.
BackgroundMediaPlayer.MessageReceivedFromBackground += (sender, e) =>
{
    foreach (var message in e.Data.Where(m => m.Key != "MessageId"))
        Console.WriteLine("{0}: {1}", message.Key, message.Value);
    if (e.Data.TryGetValue("MessageId", out var id))
        replies[(string) id] = true;
    lastMessage = DateTime.UtcNow;
};

// The first task is the one that !cancel cancels and that the program waits for after the input
// ends.
var first = Activate(args[0], args.ElementAtOrDefault(1));

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;

    // Splits into at most two parts, so the rest of the line keeps its spaces.
    var words = line.Split(' ', 2);
    // Resets the quiet period, so the settle wait counts half a second from this line even if no
    // message comes.
    lastMessage = DateTime.UtcNow;
    var player = BackgroundMediaPlayer.Current;
    switch (words[0])
    {
        case "!ended":
            player.EndMedia();
            break;
        case "!button":
            // Takes the button's enum name, e.g. "!button Play"; a missing or unknown name throws.
            player.SystemMediaTransportControls.PressButton(Enum.Parse<SystemMediaTransportControlsButton>(words[1]));
            break;
        case "!state":
            var controls = player.SystemMediaTransportControls;
            var buttons = new[]
            {
                (controls.IsPlayEnabled, "Play"), (controls.IsPauseEnabled, "Pause"), (controls.IsStopEnabled, "Stop"), (controls.IsPreviousEnabled, "Previous"),
                (controls.IsNextEnabled, "Next"), (controls.IsRewindEnabled, "Rewind"), (controls.IsFastForwardEnabled, "FastForward"),
            };
            Console.WriteLine("State: {0} at {1:hh\\:mm\\:ss}", player.CurrentState, player.Position);
            Console.WriteLine("Controls: {0}, {1}, repeat {2}, buttons [{3}], display: {4}", controls.IsEnabled ? "enabled" : "disabled", controls.PlaybackStatus,
                controls.AutoRepeatMode, string.Join(" ", buttons.Where(b => b.Item1).Select(b => b.Item2)), controls.DisplayUpdater.Display);
            break;
        case "!run":
            // For "!run Name some command", more[0] is "Name" and more[1] is "some command", or
            // null when absent.
            var more = words[1].Split(' ', 2);
            Activate(more[0], more.ElementAtOrDefault(1)).Completed.Wait(TimeSpan.FromSeconds(15));
            break;
        case "!cancel":
            // Only the first task is cancelled; tasks started by !run are not.
            first.Cancel();
            first.Completed.Wait(TimeSpan.FromSeconds(15));
            break;
        default:
            // Any other word is sent as a message key; a value such as "@q.xml" sends that file's
            // text instead.
            var text = words.ElementAtOrDefault(1) ?? string.Empty;
            var messageId = Guid.NewGuid().ToString("N");
            BackgroundMediaPlayer.SendMessageToBackground(new ValueSet
            {
                { words[0], text.StartsWith('@') ? File.ReadAllText(text.Substring(1)) : text },
                { "MessageId", messageId },
            });
            // Waits at most 15 seconds for the reply with this id, then goes on without it.
            SpinWait.SpinUntil(() => replies.ContainsKey(messageId), TimeSpan.FromSeconds(15));
            break;
    }

    // Lets the task settle, as a person would wait, before the next line: until the player is not
    // opening and no message has come for half a second since the line.
    SpinWait.SpinUntil(() => BackgroundMediaPlayer.Current.CurrentState != MediaPlayerState.Opening && DateTime.UtcNow - lastMessage > TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(15));
}

// Waits with no time limit.
first.Completed.Wait();
return 0;

HostedBackgroundTaskInstance Activate(string entryPoint, string voiceCommand)
{
    // Throws if the type is missing; a non-public constructor is allowed.
    var runner = (IBackgroundTask) Activator.CreateInstance(tasks.GetType(entryPoint, throwOnError: true), nonPublic: true);
    // Without a voice command, the instance has no trigger details.
    var instance = new HostedBackgroundTaskInstance(voiceCommand == null ? null : new AppServiceTriggerDetails(voiceCommand));
    runner.Run(instance);
    return instance;
}
