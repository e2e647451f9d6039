/*
 * Serves sync storage over HTTP on localhost. OverrideDefaultPort starts a System.Net listener and
 * a loop that answers requests one at a time, and Client builds a client aimed at that port. The
 * path /identity returns a fixed empty MediaContainer document. Any other path is mapped into sync
 * storage and answered with the whole file, or 404 when no file exists there. Switching ports
 * closes the old listener, which ends its loop.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ValralioNet
{
    /// <summary>
    /// The device's own server of the sync folder, on http://localhost:{port}: it answers
    /// /identity and serves the files of sync storage.
    /// </summary>
    public sealed class HttpListener
    {
        private System.Net.HttpListener listener;

        public static HttpListener Current { get; } = new HttpListener();

        public int Port { get; private set; }

        /// <summary>
        /// A client of this device's server, for synced items.
        /// </summary>
        public ValralioClient Client
        {
            // A new server and client are built on every read using the current Port. Before any
            // OverrideDefaultPort call, Port is 0.
            get
            {
                var server = new ValralioServer { Name = "This device" };
                server.Connections.Add(new ValralioConnection(new Uri($"http://localhost:{Port}")));
                server.TrySetActiveConnection(server.Connections[0]);
                return ValralioClient.FromDevice(server, Timeouts.ClientDefault);
            }
        }

        /// <summary>
        /// (Re)starts the listener on the port.
        /// </summary>
        public void OverrideDefaultPort(int port)
        {
            lock (this)
            {
                // Calling again with the same port while a listener exists does nothing, so the
                // running listener and its loop are kept.
                if (listener != null && port == Port)
                    return;

                listener?.Close();
                Port = port;
                listener = new System.Net.HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                ValralioTrace.Info("[{0}] - Serving {1} on port {2}", GetType().Name, SyncStorage.Current.Root, port);
                // The loop's task is discarded; it runs on its own and returns once
                // GetContextAsync throws after the listener is closed.
                _ = ServeAsync(listener);
            }
        }

        private static async Task ServeAsync(System.Net.HttpListener listener)
        {
            while (listener.IsListening)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is System.Net.HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                using var response = context.Response;
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                var file = SyncStorage.Current.GetLocalPath(path);
                // The file is read fully into memory before writing. The URL path is unescaped and
                // then combined with the sync root by GetLocalPath.
                var content = path == "/identity" ? "<MediaContainer />"u8.ToArray() : File.Exists(file) ? await File.ReadAllBytesAsync(file).ConfigureAwait(false) : null;
                response.StatusCode = content == null ? 404 : 200;
                if (content != null)
                    await response.OutputStream.WriteAsync(content).ConfigureAwait(false);
            }
        }
    }
}
