using System.Collections.Concurrent;

namespace StorySyncServer.Managers
{
    /// <summary>
    /// Maps a key (a user id, a game client's GUID) to its open hub connection ids. A key with no
    /// connection left is removed, so MainDictionary holds only connected keys.
    /// </summary>
    public class HubConnectionMapper<T> where T : notnull
    {
        public ConcurrentDictionary<T, HashSet<string>> MainDictionary { get; } = new();

        public void Add(T key, string connectionId)
        {
            lock (MainDictionary)
                MainDictionary.GetOrAdd(key, _ => new HashSet<string>()).Add(connectionId);
        }

        public void Remove(T key, string connectionId)
        {
            lock (MainDictionary)
            {
                if (MainDictionary.TryGetValue(key, out var connections) && connections.Remove(connectionId) && connections.Count == 0)
                    MainDictionary.TryRemove(key, out _);
            }
        }

        public IEnumerable<string> GetConnections(T key)
        {
            lock (MainDictionary)
                return MainDictionary.TryGetValue(key, out var connections) ? connections.ToList() : new List<string>();
        }
    }
}
