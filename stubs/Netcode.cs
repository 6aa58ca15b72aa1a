// Stand-in for Unity Netcode for GameObjects (Unity.Netcode); not Netcode itself. No transport: a
// NetworkManager is server or client by how it was started, and spawning only marks the object.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// The session's manager; Singleton is set when it wakes.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public NetworkConfig NetworkConfig = new NetworkConfig();

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }

        public bool StartServer()
        {
            IsServer = true;
            return true;
        }

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this)
                Singleton = null;
        }
    }

    /// <summary>
    /// The settings of a session; Prefabs holds the network prefab list.
    /// </summary>
    public class NetworkConfig
    {
        public NetworkPrefabCollection Prefabs = new NetworkPrefabCollection();
    }

    /// <summary>
    /// The prefabs that may be spawned over the network.
    /// </summary>
    public class NetworkPrefabCollection
    {
        public List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn()
        {
            IsSpawned = true;
        }
    }
}
