/*
 * Stand-in for Unity Netcode for GameObjects: the manager as host or client, the prefab handler
 * table with the arrivals of the host's spawn and despawn on a client, and a NetworkObject's
 * spawn state. Nothing crosses a network here: a test or the host's part calls the arrivals.
 */
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public NetworkPrefabHandler PrefabHandler { get; } = new();

        public bool StartHost()
        {
            Singleton = this;
            return IsServer = true;
        }

        public bool StartClient()
        {
            Singleton = this;
            IsServer = false;
            return true;
        }
    }

    public class NetworkPrefabHandler
    {
        readonly Dictionary<uint, INetworkPrefabInstanceHandler> _handlers = new();

        public bool AddHandler(uint globalObjectIdHash, INetworkPrefabInstanceHandler instanceHandler) => _handlers.TryAdd(globalObjectIdHash, instanceHandler);
        public bool ContainsHandler(uint networkPrefabHash) => _handlers.ContainsKey(networkPrefabHash);

        /// <summary>The host's spawn arriving on a client: the id's handler builds the object, which then counts as spawned.</summary>
        public NetworkObject HandleNetworkPrefabSpawn(uint networkPrefabAssetHash, ulong ownerClientId, Vector3 position, Quaternion rotation)
        {
            var no = _handlers[networkPrefabAssetHash].Instantiate(ownerClientId, position, rotation);
            if (no != null) no.IsSpawned = true;
            return no;
        }

        /// <summary>The host's despawn arriving on a client: the id's handler destroys the object.</summary>
        public void HandleNetworkPrefabDestroy(NetworkObject networkObjectInstance)
        {
            networkObjectInstance.IsSpawned = false;
            _handlers[networkObjectInstance.GlobalObjectIdHash].Destroy(networkObjectInstance);
        }
    }

    /// <summary>Il2CppInterop's wrapper of the interface: its calls reach the injected object behind the same pointer.</summary>
    public class INetworkPrefabInstanceHandler : Il2CppSystem.Object
    {
        public INetworkPrefabInstanceHandler(IntPtr pointer) : base(pointer) { }
        public NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation) => (NetworkObject)Call(Pointer, nameof(Instantiate), ownerClientId, position, rotation);
        public void Destroy(NetworkObject networkObject) => Call(Pointer, nameof(Destroy), networkObject);
    }

    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        [field: NonSerialized] public bool IsSpawned { get; internal set; }

        public void Spawn(bool destroyWithScene = false) => IsSpawned = true;

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }
}
