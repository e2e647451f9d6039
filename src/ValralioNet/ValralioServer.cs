using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ValralioNet
{
    /// <summary>
    /// A media server and the addresses it can be reached at. The active connection is not saved.
    /// </summary>
    [DataContract]
    public sealed class ValralioServer
    {
        [DataMember] public List<ValralioConnection> Connections { get; set; } = new List<ValralioConnection>();
        [DataMember] public string MachineIdentifier { get; set; }
        [DataMember] public string Name { get; set; }

        public ValralioConnection ActiveConnection { get; private set; }

        public ValralioConnection GetConnectionForAddress(Uri address)
        {
            return Connections.FirstOrDefault(c => c.Address == address);
        }

        public string GetAnyAccessToken()
        {
            return Connections.Select(c => c.AccessToken).FirstOrDefault(t => t != null);
        }

        public void AddOrReplaceConnection(ValralioConnection connection)
        {
            Connections.RemoveAll(c => c.Address == connection.Address);
            Connections.Add(connection);
        }

        /// <summary>
        /// False when the connection is not one of this server's.
        /// </summary>
        public bool TrySetActiveConnection(ValralioConnection connection)
        {
            if (!Connections.Contains(connection))
                return false;
            ActiveConnection = connection;
            return true;
        }

        /// <summary>
        /// Tests the connections, all of them when forced, else those not known to be available,
        /// and makes the first available one active.
        /// </summary>
        public async Task RefreshActiveConnectionAsync(bool force, CancellationToken cancellationToken)
        {
            foreach (var connection in Connections.Where(c => force || !c.IsAvailable))
                await connection.TryTestConnectionAsync(cancellationToken).ConfigureAwait(false);

            ActiveConnection = Connections.FirstOrDefault(c => c.IsAvailable);
        }
    }
}
