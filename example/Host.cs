using Unity.Netcode;
using UnityEngine;

namespace SyroNia.Example
{
    /// <summary>
    /// The host's part on the stand-ins: what BepInEx and the game set up around the plug-in. The
    /// example and the tests build their world with it.
    /// </summary>
    public static class Host
    {
        private static Item[] vanilla;

        /// <summary>
        /// BepInEx's part: a GameObject gets the plug-in component, so Plugin.Awake runs.
        /// </summary>
        public static GameObject LoadPlugin()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Plugin>();
            return manager;
        }

        /// <summary>
        /// The game's start: a NetworkManager with GameNetworkManager beside it, and the game's
        /// items in the network prefab list, the Big bolt first. The engine calls
        /// GameNetworkManager.Start on the next frame.
        /// </summary>
        public static NetworkManager CreateGame(bool server)
        {
            GameObject managers = new GameObject("NetworkManager");
            NetworkManager network = managers.AddComponent<NetworkManager>();
            managers.AddComponent<GameNetworkManager>();
            if (server)
                network.StartServer();

            vanilla = new Item[]
            {
                CreateItem("Big bolt", 20, 32, new Vector3(0.3f, 0.12f, 0.12f)),
                CreateItem("Large axle", 36, 56, new Vector3(0.9f, 0.3f, 0.3f)),
                CreateItem("Cookie mold pan", 12, 40, new Vector3(0.4f, 0.05f, 0.3f))
            };
            foreach (Item item in vanilla)
                network.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = item.spawnPrefab });

            return network;
        }

        /// <summary>
        /// A round on Experimentation: StartOfRound with the level (interiors 0, 1 and 4, and a small
        /// vanilla scrap table) and a RoundManager with five interior flows, ids 0 to 4.
        /// </summary>
        public static RoundManager CreateRound(int seed, int scrapCount)
        {
            SelectableLevel experimentation = new SelectableLevel();
            experimentation.name = "ExperimentationLevel";
            experimentation.PlanetName = "41 Experimentation";
            experimentation.dungeonFlowTypes = new IntWithRarity[]
            {
                new IntWithRarity(0, 300, null),
                new IntWithRarity(1, 30, null),
                new IntWithRarity(4, 20, null)
            };
            int[] vanillaRarity = { 40, 30, 20 };
            for (int i = 0; i < vanilla.Length; i++)
                experimentation.spawnableScrap.Add(new SpawnableItemWithRarity(vanilla[i], vanillaRarity[i]));

            GameObject ship = new GameObject("StartOfRound");
            StartOfRound startOfRound = ship.AddComponent<StartOfRound>();
            startOfRound.levels = new SelectableLevel[] { experimentation };
            startOfRound.currentLevel = experimentation;
            startOfRound.allItemsList = new AllItemsList();
            startOfRound.allItemsList.itemsList.AddRange(vanilla);

            RoundManager round = new GameObject("RoundManager").AddComponent<RoundManager>();
            round.currentLevel = experimentation;
            round.randomSeed = seed;
            round.scrapCount = scrapCount;
            string[] flows = { "Level1Flow", "Level2Flow", "Level1FlowExtraLarge", "Level1Flow3Exits", "Level3Flow" };
            round.dungeonFlowTypes = new IndoorMapType[flows.Length];
            for (int i = 0; i < flows.Length; i++)
            {
                DungeonFlow flow = new DungeonFlow();
                flow.name = flows[i];
                round.dungeonFlowTypes[i] = new IndoorMapType { dungeonFlow = flow };
            }

            return round;
        }

        /// <summary>
        /// A plain scrap prefab as the game has them: PhysicsProp, NetworkObject, Rigidbody, a
        /// mesh, renderer and collider of the item's size, and a scan node child with its own
        /// collider.
        /// </summary>
        private static Item CreateItem(string itemName, int minValue, int maxValue, Vector3 size)
        {
            GameObject prefab = new GameObject(itemName.Replace(" ", ""));
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            MeshRenderer renderer = prefab.AddComponent<MeshRenderer>();
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            collider.size = size;
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<NetworkObject>();

            GameObject scanNode = new GameObject("ScanNode");
            scanNode.transform.parent = prefab.transform;
            scanNode.AddComponent<ScanNodeProperties>().headerText = itemName;
            scanNode.AddComponent<BoxCollider>().isTrigger = true;

            Item item = new Item();
            item.name = itemName.Replace(" ", "");
            item.itemName = itemName;
            item.isScrap = true;
            item.minValue = minValue;
            item.maxValue = maxValue;
            item.spawnPrefab = prefab;

            PhysicsProp prop = prefab.AddComponent<PhysicsProp>();
            prop.itemProperties = item;
            prop.mainObjectRenderer = renderer;
            prop.propColliders = new Collider[] { collider };
            return item;
        }
    }
}
