using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Valralio.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Windows.Media.Playback;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// The host's side for the tests: the device's folder, the captured output, the audio task
    /// started once as the host starts it, and the example host run as a program.
    /// </summary>
    internal static class Host
    {
        public static readonly string Device = Path.Combine(Path.GetTempPath(), "valralio-tests-" + Environment.ProcessId);
        private static readonly StringBuilder output = new StringBuilder();
        private static readonly BlockingCollection<ValueSet> messages = new BlockingCollection<ValueSet>();
        private static readonly Lazy<HostedBackgroundTaskInstance> audioTask = new Lazy<HostedBackgroundTaskInstance>(StartAudioTask);

        public static string Output
        {
            get
            {
                lock (output)
                    return output.ToString();
            }
        }

        public static HostedBackgroundTaskInstance AudioTask => audioTask.Value;

        /// <summary>
        /// The player that the started audio task attached.
        /// </summary>
        public static MediaPlayer Player => AudioTask != null ? AudioPlayerBackgroundTask.AttachedMediaPlayer : null;

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Device);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Device);
            var writer = TextWriter.Synchronized(new OutputWriter());
            Console.SetOut(writer);
            Console.SetError(writer);
        }

        /// <summary>
        /// Sends a foreground message with a fresh id and returns what the task sends until the reply
        /// that carries that id.
        /// </summary>
        public static List<ValueSet> Send(string code, string text = "")
        {
            _ = AudioTask;
            var id = Guid.NewGuid().ToString("N");
            BackgroundMediaPlayer.SendMessageToBackground(new ValueSet { { code, text }, { "MessageId", id } });
            var received = new List<ValueSet>();
            while (!received.Any(m => m.TryGetValue("MessageId", out var replyId) && (string) replyId == id))
                received.Add(Next(TimeSpan.FromSeconds(20)) ?? throw new TimeoutException($"No reply to {code}"));
            return received;
        }

        /// <summary>
        /// Waits for a message from the task with the code, and the text if given; null if none comes.
        /// </summary>
        public static ValueSet WaitFor(string code, string text = null, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            for (var message = Next(end - DateTime.UtcNow); message != null; message = Next(end - DateTime.UtcNow))
                if (message.TryGetValue(code, out var value) && (text == null || (string) value == text))
                    return message;
            return null;
        }

        public static void DropMessages()
        {
            while (messages.TryTake(out _))
            {
            }
        }

        /// <summary>
        /// Runs the example host on the entry point with the lines as its input, in a device folder
        /// of its own; returns what it printed.
        /// </summary>
        public static string RunExample(string device, string entryPoint, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet", $"example.dll {entryPoint}")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["LOCALAPPDATA"] = device;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(string.Join("\n", lines) + "\n");
            process.StandardInput.Close();
            var printed = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the example host did not end");
            return printed + error.Result;
        }

        private static ValueSet Next(TimeSpan timeout)
        {
            return messages.TryTake(out var message, timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout) ? message : null;
        }

        private static HostedBackgroundTaskInstance StartAudioTask()
        {
            BackgroundMediaPlayer.MessageReceivedFromBackground += (sender, e) => messages.Add(e.Data);
            var instance = new HostedBackgroundTaskInstance();
            new AudioPlayerTaskRunner().Run(instance);
            SpinWait.SpinUntil(() => AudioPlayerBackgroundTask.AttachedMediaPlayer != null, 10000);
            return instance;
        }

        private sealed class OutputWriter : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (output)
                    output.Append(value);
            }
        }
    }
}
