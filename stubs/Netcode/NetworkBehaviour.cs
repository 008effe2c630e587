// Stand-in for Unity Netcode's NetworkBehaviour, NetworkObject and NetworkClient.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Settable here. In Unity Netcode it is read-only and comes from the NetworkObject.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsOwner => Listening(out var m) ? OwnerClientId == m.LocalClientId : OwnerClientId == 0;

        static bool Listening(out NetworkManager manager)
        {
            manager = NetworkManager.Singleton;
            return manager && manager.IsListening;
        }
    }

    public class NetworkObject : MonoBehaviour { }

    public class NetworkClient
    {
        public ulong ClientId { get; }
        public NetworkClient(ulong clientId) { ClientId = clientId; }
    }
}
