/*
 * Tracks VNCClient sessions by identity in one shared, thread-safe dictionary reached through
 * Instance. Clients unregister themselves through Remove when they close. DisConnectAsync removes
 * the entry first and then tells the client to disconnect.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Siemens.Welrator.Hmi.RDA.RDACore.VNCClients
{
    public class VNCClientManager : IAsyncDisposable
    {
        public static VNCClientManager Instance = new VNCClientManager();
        private ConcurrentDictionary<string, VNCClient> clients;
        private VNCClientManager()
        {
            clients = new ConcurrentDictionary<string, VNCClient>();

        }

        public bool HasClients
        {
            get
            {
                return clients != null && clients.Count > 0;
            }
        }

        public bool IsConnected(string identity)
        {
            clients.TryGetValue(identity, out VNCClient client);
            return client != null && client.State == VNCClientState.Connected;
        }

        public async Task DisConnectAsync(string identity)
        {
            if (clients.TryRemove(identity, out VNCClient client))
            {
               await client.DisConnectAsync();
            }
        }

        public void Remove(string identity)
        {
            clients.TryRemove(identity, out _);
        }

        /// <summary>
        /// Returns the stored client for the identity, so isLocal only matters when none exists
        /// yet. GetOrAdd returns whatever entry is present, including one added just above.
        /// </summary>
        public VNCClient GetOrCreateClient(string identity, bool isLocal)
        {
            if (!clients.ContainsKey(identity))
            {
                VNCClient client = new VNCClient(this, identity, isLocal);
                clients.TryAdd(identity, client);
            }
            return clients.GetOrAdd(identity, id => new VNCClient(this, id, isLocal));
        }

        public async ValueTask DisposeAsync()
        {
            // Each disconnect runs the client's Close, which removes that client from the
            // dictionary; Clear then drops any entries still present.
            for (int i = clients.Count - 1; i >= 0; i--)
            {
                string key = clients.Keys.ElementAt(i);
                await (clients[key]?.DisConnectAsync());
            }
            clients.Clear();
        }

        /// <summary>
        /// Looks up a VNCClientTextResource string by key for the current UI culture; an unknown
        /// key gives null.
        /// </summary>
        public string GetResourceText(string text)
        {
            System.ComponentModel.ComponentResourceManager resource = new System.ComponentModel.ComponentResourceManager(typeof(VNCClientTextResource));
            return resource.GetString(text);
        }
    }
}
