using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// The media server stand-in on a free port, over a copy of the sample library, and the
    /// example's files pointed at that port.
    /// </summary>
    public sealed class SampleServer : IDisposable
    {
        private MediaServer.MediaServer server;

        public SampleServer()
        {
            Library = Path.Combine(Host.Device, "library-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "library"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(Library, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "library"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            Port = FreePort();
            Start();
        }

        public string Library { get; }
        public int Port { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start() => server = new MediaServer.MediaServer(Library, Port);

        public void Stop() => server.Dispose();

        public void Dispose() => Stop();

        /// <summary>
        /// The example's definition of a copy of the sample queue under another id, whose items'
        /// ids start with it, at its track of the given number; the copy may replace text.
        /// </summary>
        public string Queue(int queueId, int track = 1, string from = "\0", string to = "")
        {
            var queue = File.ReadAllText(Path.Combine(Library, "playQueues", "1")).Replace("playQueueItemID=\"100", $"playQueueItemID=\"{queueId}00").Replace(from, to);
            File.WriteAllText(Path.Combine(Library, "playQueues", queueId.ToString()), queue);
            return Example("playlist.xml", "<PlayQueueId>1", $"<PlayQueueId>{queueId}", "<CurrentTrackTag>1001", $"<CurrentTrackTag>{queueId}00{track}");
        }

        /// <summary>
        /// An example file with the sample server's port replaced by this one's, and text replaced.
        /// </summary>
        public string Example(string name, params string[] replacements)
        {
            var text = File.ReadAllText(name).Replace(":32400/", $":{Port}/");
            for (var i = 0; i + 1 < replacements.Length; i += 2)
                text = text.Replace(replacements[i], replacements[i + 1]);
            return text;
        }
    }
}
