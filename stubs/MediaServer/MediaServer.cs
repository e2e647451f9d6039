// Stand-in for the media server: GET serves the file at the request path from the library folder
// (the query is ignored), PUT stores the body there, /identity answers, the decision path tells
// whether a part can be played directly or transcoded, and the transcode start path streams the
// original file, as there is no transcoder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MediaServer
{
    public sealed class MediaServer : IDisposable
    {
        private static readonly string[] DirectPlayable = { ".mp3", ".m4a", ".aac", ".wav" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string library;

        public MediaServer(string library, int port)
        {
            this.library = Path.GetFullPath(library);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = ServeAsync();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: MediaServer <library folder> <port>");
                Environment.Exit(2);
            }

            using var server = new MediaServer(args[0], int.Parse(args[1]));
            Console.WriteLine("Media server: serving {0} on http://127.0.0.1:{1}/", server.library, args[1]);
            Task.Delay(-1).Wait();
        }

        public void Dispose() => listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                try
                {
                    await AnswerAsync(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Media server: {0} {1} failed: {2}", context.Request.HttpMethod, context.Request.Url, ex.Message);
                    context.Response.StatusCode = 500;
                }

                context.Response.Close();
            }
        }

        private async Task AnswerAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            Console.Error.WriteLine("Media server: {0} {1}", request.HttpMethod, request.Url.PathAndQuery);

            if (request.HttpMethod == "PUT")
            {
                var file = LibraryFile(path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using var stored = File.Create(file);
                await request.InputStream.CopyToAsync(stored);
                return;
            }

            var part = request.QueryString["part"];
            switch (path)
            {
                case "/identity":
                    await WriteAsync(response, "<MediaContainer machineIdentifier=\"sample-server\" />"u8.ToArray());
                    return;
                case "/music/:/transcode/universal/decision":
                    var exists = File.Exists(LibraryFile(part));
                    var direct = exists && DirectPlayable.Contains(Path.GetExtension(part).ToLowerInvariant());
                    await WriteAsync(response, System.Text.Encoding.UTF8.GetBytes($"<MediaContainer directPlay=\"{(direct ? 1 : 0)}\" transcode=\"{(exists ? 1 : 0)}\" />"));
                    return;
                case "/music/:/transcode/universal/start":
                    path = part;
                    break;
            }

            var served = LibraryFile(path);
            if (!File.Exists(served))
            {
                response.StatusCode = 404;
                return;
            }

            await WriteAsync(response, await File.ReadAllBytesAsync(served));
        }

        private string LibraryFile(string path) => Path.Combine(library, path.TrimStart('/'));

        private static async Task WriteAsync(HttpListenerResponse response, byte[] content)
        {
            response.ContentLength64 = content.Length;
            await response.OutputStream.WriteAsync(content);
        }
    }
}
