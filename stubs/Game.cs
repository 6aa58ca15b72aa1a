// Stand-in for the host game's types (global namespace and GameNetcodeStuff); not the game. Its rounds
// are plain: GenerateNewFloor picks an interior by weight with a seeded random, and SpawnScrapInLevel
// spawns a set number of items drawn by weight from the level's scrap table inside the factory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    /// <summary>
    /// The game's player controller; nothing here uses it.
    /// </summary>
    public class PlayerControllerB : MonoBehaviour
    {
    }
}

/// <summary>
/// Sits beside the NetworkManager; the engine calls its Start once.
/// </summary>
public class GameNetworkManager : MonoBehaviour
{
    private void Start()
    {
    }
}

public class StartOfRound : MonoBehaviour
{
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels;
    public AllItemsList allItemsList;

    public static StartOfRound Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

/// <summary>
/// Runs a round on currentLevel. randomSeed and scrapCount stand for the game's own seed and
/// scrap amount. The two methods the plug-in patches are kept from inlining so the patches run.
/// </summary>
public class RoundManager : MonoBehaviour
{
    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes;
    public int currentDungeonType;
    public int randomSeed;
    public int scrapCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        IntWithRarity[] options = currentLevel.dungeonFlowTypes;
        int[] weights = new int[options.Length];
        for (int i = 0; i < options.Length; i++)
            weights[i] = options[i].rarity;

        currentDungeonType = options[PickByWeight(weights, new System.Random(randomSeed))].id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        System.Random random = new System.Random(randomSeed);
        List<SpawnableItemWithRarity> table = currentLevel.spawnableScrap;
        int[] weights = new int[table.Count];
        for (int i = 0; i < table.Count; i++)
            weights[i] = table[i].rarity;

        for (int n = 0; n < scrapCount; n++)
        {
            Item item = table[PickByWeight(weights, random)].spawnableItem;
            GameObject spawned = Object.Instantiate(item.spawnPrefab);
            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            grabbable.isInFactory = true;
            grabbable.SetScrapValue(random.Next(item.minValue, item.maxValue + 1));
            spawned.GetComponent<NetworkObject>().Spawn();
        }
    }

    private static int PickByWeight(int[] weights, System.Random random)
    {
        int total = 0;
        foreach (int weight in weights)
            total += Mathf.Max(weight, 0);

        int roll = random.Next(total);
        for (int i = 0; i < weights.Length; i++)
        {
            roll -= Mathf.Max(weights[i], 0);
            if (roll < 0)
                return i;
        }
        return 0;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public IntWithRarity[] dungeonFlowTypes;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

/// <summary>
/// An interior and its weight on a level.
/// </summary>
public class IntWithRarity
{
    public int id;
    public int rarity;
    public LevelAmbienceLibrary overrideLevelAmbience;

    public IntWithRarity(int id, int rarity, LevelAmbienceLibrary overrideLevelAmbience)
    {
        this.id = id;
        this.rarity = rarity;
        this.overrideLevelAmbience = overrideLevelAmbience;
    }
}

public class LevelAmbienceLibrary : ScriptableObject
{
}

/// <summary>
/// An interior type; its flow's name tells which interior it is.
/// </summary>
public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class DungeonFlow : ScriptableObject
{
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item spawnableItem, int rarity)
    {
        this.spawnableItem = spawnableItem;
        this.rarity = rarity;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public bool isScrap;
    public bool twoHanded;
    public float weight = 1f;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public Vector3 positionOffset;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool isInFactory;
    public int scrapValue;
    public bool grabbable = true;
    public MeshRenderer mainObjectRenderer;
    public Collider[] propColliders;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight = true;
}
