/*
 * Sends requests to a server's active connection and returns the body as text, parsed XML or a
 * container. All requests go through the static SendAsync, which adds the access token as a header
 * and applies the client's timeout. GetUri puts the token in the query instead, for players that
 * send no headers. The connection is read from the server on every call, so once a new connection
 * is made active, the next request uses it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ValralioNet
{
    /// <summary>
    /// Talks to a server through its active connection. Network, HTTP and XML errors become
    /// ValralioException.
    /// </summary>
    public sealed class ValralioClient
    {
        private const string TokenName = "X-Valralio-Token";
        /// <summary>
        /// Shared by all clients and by connection tests. Its own timeout is off, so the per-call
        /// timeout in SendAsync is the only one that applies.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly TimeSpan timeout;

        private ValralioClient(ValralioServer server, TimeSpan timeout)
        {
            Server = server;
            this.timeout = timeout;
        }

        public ValralioServer Server { get; }

        /// <summary>
        /// Throws when the server has no active connection, for example after a refresh found none
        /// available.
        /// </summary>
        private ValralioConnection Connection => Server.ActiveConnection ?? throw new ValralioException($"Server {Server.Name} has no active connection");

        public static ValralioClient FromDevice(ValralioServer server, TimeSpan timeout)
        {
            return new ValralioClient(server, timeout);
        }

        /// <summary>
        /// The address of a path on the server, with the access token for players that send no
        /// headers.
        /// </summary>
        public Uri GetUri(string path)
        {
            var connection = Connection;
            var uri = new Uri(connection.Address, path);
            if (connection.AccessToken == null)
                return uri;
            // Example: "/a?x=1" with token T gives "/a?x=1&X-Valralio-Token=T" on the address; a
            // path without a query is joined with "?" instead. Escaping keeps a token that holds &
            // or + from breaking the query.
            return new Uri(uri + (uri.Query.Length == 0 ? "?" : "&") + TokenName + "=" + Uri.EscapeDataString(connection.AccessToken));
        }

        public async Task<XElement> GetXmlAsync(string path, CancellationToken cancellationToken)
        {
            var text = await SendAsync(Connection, HttpMethod.Get, path, null, timeout, cancellationToken).ConfigureAwait(false);
            // Only parsing errors are wrapped here. SendAsync has already wrapped request errors,
            // and a cancellation by the caller passes through unchanged.
            try
            {
                return XElement.Parse(text);
            }
            catch (XmlException ex)
            {
                throw new ValralioException($"GET {path} gave invalid XML: {ex.Message}", ex);
            }
        }

        public async Task<ValralioContainer> GetContainerAsync(string key, CancellationToken cancellationToken)
        {
            return ValralioContainer.FromXml(this, key, await GetXmlAsync(key, cancellationToken).ConfigureAwait(false));
        }

        public Task PutAsync(string path, HttpContent content, CancellationToken cancellationToken)
        {
            return SendAsync(Connection, HttpMethod.Put, path, content, timeout, cancellationToken);
        }

        internal static async Task<string> SendAsync(ValralioConnection connection, HttpMethod method, string path, HttpContent content, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Linked so that either the caller's token or the timeout cancels the request. The
            // timeout covers the whole exchange, including reading the body.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                using var request = new HttpRequestMessage(method, new Uri(connection.Address, path)) { Content = content };
                if (connection.AccessToken != null)
                    request.Headers.Add(TokenName, connection.AccessToken);
                using var response = await http.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new ValralioException($"{method} {path} on {connection.Address} failed: {ex.Message}", ex);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ValralioException($"{method} {path} on {connection.Address} timed out", ex);
            }
        }
    }
}
