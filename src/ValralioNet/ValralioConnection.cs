/*
 * Holds one address of a server with its access token, and records in memory whether the last test
 * reached it. TryTestConnectionAsync sends GET /identity through ValralioClient.SendAsync and sets
 * IsAvailable from the outcome. ValralioServer.RefreshActiveConnectionAsync relies on that flag to
 * choose the active connection, and HasConnectivity adds a quick TCP check on top of it.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ValralioNet
{
    [DataContract]
    public sealed class ValralioConnection
    {
        public ValralioConnection(Uri address)
        {
            Address = address;
        }

        [DataMember] public string AccessToken { get; set; }
        [DataMember] public Uri Address { get; private set; }

        /// <summary>
        /// Whether the last test reached the server; not saved.
        /// </summary>
        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Whether the connection was available and its address can still be reached.
        /// </summary>
        public bool HasConnectivity()
        {
            try
            {
                using var tcpClient = new TcpClient();
                // Short-circuits: when IsAvailable is false, no TCP connection is tried. Otherwise
                // it waits up to two seconds; a refused connection faults the task, Wait throws
                // AggregateException, and the result is false.
                return IsAvailable && tcpClient.ConnectAsync(Address.Host, Address.Port).Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public async Task<bool> TryTestConnectionAsync(CancellationToken cancellationToken)
        {
            try
            {
                await ValralioClient.SendAsync(this, HttpMethod.Get, "/identity", null, Timeouts.ClientDefault, cancellationToken).ConfigureAwait(false);
                IsAvailable = true;
            }
            catch (ValralioException ex)
            {
                ValralioTrace.Warning("[{0}] - Testing {1} failed: {2}", GetType().Name, Address, ex.Message);
                IsAvailable = false;
            }

            return IsAvailable;
        }
    }
}
