/*
 * Keeps the known servers and the primary one in a process-wide Current instance. Initialize swaps
 * Current for one built from a saved ValralioServerManagerState, which ServerManagerState reads
 * from XML through FromXml. A static flag makes later calls do nothing unless they ask to replace.
 * SetPrimaryServer and FindServer both match servers by machine identifier.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace ValralioNet
{
    public sealed class ValralioServerManager
    {
        private static bool initialized;
        private readonly List<ValralioServer> servers;

        private ValralioServerManager(List<ValralioServer> servers, ValralioServer primaryServer)
        {
            this.servers = servers;
            PrimaryServer = primaryServer;
        }

        /// <summary>
        /// Starts empty with no primary server, so lookups before Initialize find nothing.
        /// </summary>
        public static ValralioServerManager Current { get; private set; } = new ValralioServerManager(new List<ValralioServer>(), null);

        public ValralioServer PrimaryServer { get; private set; }

        /// <summary>
        /// Replaces Current with the servers of a saved state; a state read before is kept unless
        /// replaceExisting is set.
        /// </summary>
        public static void Initialize(ValralioServerManagerState state, bool replaceExisting, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null state leaves Current as it is, even when replacing is asked for. Because &&
            // binds tighter than ||, an earlier state is kept only when replaceExisting is false.
            if (state == null || initialized && !replaceExisting)
                return;

            var servers = state.Servers ?? new List<ValralioServer>();
            // If no server has the saved primary id, PrimaryServer is null.
            Current = new ValralioServerManager(servers, servers.FirstOrDefault(s => s.MachineIdentifier == state.PrimaryServerId));
            initialized = true;
        }

        public void SetPrimaryServer(ValralioServer server, PrimaryServerChangedEvent.PrimaryServerChangeReason reason, string description)
        {
            ValralioTrace.Info("[{0}] - Primary server is now {1} ({2}: {3})", GetType().Name, server.Name, reason, description);
            // Removing by machine identifier first leaves a single entry for this server, so the
            // new object replaces any older one instead of sitting beside it.
            servers.RemoveAll(s => s.MachineIdentifier == server.MachineIdentifier);
            servers.Add(server);
            PrimaryServer = server;
        }

        /// <summary>
        /// Finds a server by its machine identifier; unless includeUnavailable, only one whose
        /// active connection is available.
        /// </summary>
        public ValralioServer FindServer(string machineIdentifier, bool includeUnavailable)
        {
            // When includeUnavailable is false, a server with no active connection, or whose last
            // test failed, is skipped.
            return servers.FirstOrDefault(s => s.MachineIdentifier == machineIdentifier && (includeUnavailable || s.ActiveConnection?.IsAvailable == true));
        }
    }

    public static class PrimaryServerChangedEvent
    {
        public enum PrimaryServerChangeReason
        {
            Startup,
        }
    }

    [DataContract]
    public sealed class ValralioServerManagerState
    {
        [DataMember] public string PrimaryServerId { get; set; }
        [DataMember] public List<ValralioServer> Servers { get; set; }
    }

    /// <summary>
    /// The server manager's state as the foreground app saves it: ServerManagerState.xml in the
    /// app's local folder.
    /// </summary>
    public sealed class ServerManagerState
    {
        public static ServerManagerState Current { get; } = new ServerManagerState();

        private static string FilePath => Path.Combine(ApplicationData.Current.LocalFolder.Path, "ServerManagerState.xml");

        public Task<bool> IsAvailableAsync() => Task.FromResult(File.Exists(FilePath));

        public async Task<ValralioServerManagerState> ReadAsync()
        {
            var xml = await File.ReadAllTextAsync(FilePath).ConfigureAwait(false);
            // An empty or unreadable file makes FromXml return null, which throws here. A missing
            // file already throws in ReadAllTextAsync; IsAvailableAsync tells beforehand whether
            // the file exists.
            return xml.FromXml<ValralioServerManagerState>() ?? throw new ValralioException("ServerManagerState.xml holds no server manager state");
        }
    }
}
