// Replacement for LethalLib (LethalLib.Modules), written from the plug-in's calls: clones network
// prefabs into the network prefab list and keeps the registered scrap in a list that can be read back.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>
        /// An inactive, hidden copy named newName, added to NetworkManager.Singleton's network
        /// prefab list.
        /// </summary>
        public static GameObject CloneNetworkPrefab(GameObject prefabToClone, string newName = null)
        {
            bool wasActive = prefabToClone.activeSelf;
            prefabToClone.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(prefabToClone);
            prefabToClone.SetActive(wasActive);

            clone.hideFlags = HideFlags.HideAndDontSave;
            if (newName != null)
                clone.name = newName;

            NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = clone });
            return clone;
        }
    }

    public static class Items
    {
        public static readonly List<RegisteredScrap> Scrap = new List<RegisteredScrap>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            Scrap.Add(new RegisteredScrap { Item = spawnableItem, Rarity = rarity, LevelTypes = levelFlags });
        }
    }

    /// <summary>
    /// One RegisterScrap call: the item, its rarity and the levels it is for.
    /// </summary>
    public class RegisteredScrap
    {
        public Item Item;
        public int Rarity;
        public Levels.LevelTypes LevelTypes;
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            All = -1
        }
    }
}
