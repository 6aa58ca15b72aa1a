using System;
using System.IO;
using System.Linq;
using LethalLib.Modules;
using SyroNia.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyroNia.Tests
{
    /// <summary>
    /// Loads the plug-in as BepInEx does on the example's world. At the end every engine object is
    /// destroyed (so the plug-in unpatches), LethalLib's registrations are forgotten and the shipped
    /// bundle is put back.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly string PluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        protected static readonly string BundlePath = Path.Combine(PluginFolder, "valmenoscrap");
        private static readonly string[] ShippedBundle = File.ReadAllLines(BundlePath);

        protected GameObject PluginObject;

        /// <summary>
        /// Loads the plug-in, builds the game and runs one frame, so GameNetworkManager.Start runs.
        /// </summary>
        protected NetworkManager StartGame(bool server = true, Action<NetworkManager> beforeFirstFrame = null)
        {
            PluginObject = Host.LoadPlugin();
            NetworkManager network = Host.CreateGame(server);
            beforeFirstFrame?.Invoke(network);
            MonoBehaviour.RunFrames(0f);
            return network;
        }

        /// <summary>
        /// Rewrites the bundle beside the DLL with the model at assetPath given another size
        /// ("x y z"), or left out when size is null.
        /// </summary>
        protected static void ChangeModel(string assetPath, string size)
        {
            File.WriteAllLines(BundlePath, ShippedBundle
                .Select(line => line.StartsWith(assetPath + " ") ? (size == null ? null : assetPath + " " + size) : line)
                .Where(line => line != null));
        }

        protected static Item Registered(string itemName)
        {
            return Items.Scrap.Single(scrap => scrap.Item.itemName == itemName).Item;
        }

        /// <summary>
        /// A copy of a registered item's prefab, as the game makes when it spawns one.
        /// </summary>
        protected static GrabbableObject Copy(string itemName, bool inFactory)
        {
            GrabbableObject copy = UnityEngine.Object.Instantiate(Registered(itemName).spawnPrefab).GetComponent<GrabbableObject>();
            copy.isInFactory = inFactory;
            return copy;
        }

        public void Dispose()
        {
            foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
                UnityEngine.Object.DestroyImmediate(obj);

            Items.Scrap.Clear();
            File.WriteAllLines(BundlePath, ShippedBundle);
            if (Directory.Exists(Path.Combine(PluginFolder, "Assets")))
                Directory.Delete(Path.Combine(PluginFolder, "Assets"), true);
        }
    }
}
