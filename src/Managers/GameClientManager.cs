/*
 * Holds in memory each game client registered under a fresh GUID, with its online flag and its hub
 * connections; all of it is lost when the process restarts.
 */
using System.Collections.Concurrent;

namespace StorySyncServer.Managers
{
    public class GameClient
    {
        public bool IsOnline { get; set; }
    }

    /// <summary>
    /// The game clients that signed in through GameController, by their GUID.
    /// </summary>
    public class GameClientManager
    {
        private readonly ConcurrentDictionary<string, GameClient> _clients = new();

        public HubConnectionMapper<string> HubConnections { get; } = new();

        public bool ClientExists(string guid) => _clients.ContainsKey(guid);

        /// <summary>
        /// Throws KeyNotFoundException for an unknown GUID, so call ClientExists first when the
        /// GUID has not been checked.
        /// </summary>
        public GameClient GetClient(string guid) => _clients[guid];

        public string RegisterClient()
        {
            string guid = Guid.NewGuid().ToString();
            _clients[guid] = new GameClient();
            return guid;
        }
    }
}
