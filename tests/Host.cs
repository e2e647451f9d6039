using System;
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
        private static readonly List<ValueSet> received = new List<ValueSet>();
        private static int mark;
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
        /// Sends a foreground message with a fresh id and returns what the task sent from then until
        /// the reply that carries that id.
        /// </summary>
        public static List<ValueSet> Send(string code, string text = "")
        {
            _ = AudioTask;
            var id = Guid.NewGuid().ToString("N");
            int start;
            lock (received)
                start = received.Count;
            BackgroundMediaPlayer.SendMessageToBackground(new ValueSet { { code, text }, { "MessageId", id } });

            var reply = -1;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (received)
                    return (reply = received.FindIndex(start, m => m.TryGetValue("MessageId", out var replyId) && (string) replyId == id)) >= 0;
            }, 20000), $"No reply to {code}");
            lock (received)
                return received.GetRange(start, reply - start + 1);
        }

        /// <summary>
        /// Waits for a message since the last mark with the code, and the text if given; null if
        /// none comes.
        /// </summary>
        public static ValueSet WaitFor(string code, string text = null, double seconds = 10)
        {
            ValueSet found = null;
            SpinWait.SpinUntil(() =>
            {
                lock (received)
                    found = received.Skip(mark).FirstOrDefault(m => m.TryGetValue(code, out var value) && (text == null || (string) value == text));
                return found != null;
            }, TimeSpan.FromSeconds(seconds));
            return found;
        }

        /// <summary>
        /// Later waits look only at the messages that come after this.
        /// </summary>
        public static void Mark()
        {
            lock (received)
                mark = received.Count;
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

        private static HostedBackgroundTaskInstance StartAudioTask()
        {
            BackgroundMediaPlayer.MessageReceivedFromBackground += (sender, e) =>
            {
                lock (received)
                    received.Add(e.Data);
            };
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
