/*
 * Checks how the fifty scrap items register with LethalLib and the state of their prefabs and
 * spawned copies. Several tests alter the network's first prefab, the bolt, in beforeFirstFrame.
 * That runs before the first frame calls GameNetworkManager.Start, so the plug-in meets the
 * altered bolt. Others change model sizes in the bundle with ChangeModel. The last two spawn a
 * round to check the scrap table and the hide flags of spawned copies.
 */
using System.Linq;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace SyroNia.Tests
{
    /// <summary>
    /// J2 early registration and J7 spawn cleanup.
    /// </summary>
    public class RegistrationTests : HostTest
    {
        [Fact]
        public void AllFiftyRegisterThroughLethalLibWithOneColliderEach()
        {
            // A second collider on the bolt, which every clone must switch off.
            StartGame(beforeFirstFrame: network => network.NetworkConfig.Prefabs.Prefabs[0].Prefab.AddComponent<BoxCollider>());

            Assert.Equal(50, Items.Scrap.Count);
            Assert.Equal(50, Items.Scrap.Select(scrap => scrap.Item.itemName).Distinct().Count());
            Assert.All(Items.Scrap, scrap => Assert.Equal(Levels.LevelTypes.All, scrap.LevelTypes));

            RegisteredScrap dahls = Items.Scrap.First();
            // The first registered entry is expected to be Dahls Pils with these value range,
            // rarity and weight figures.
            Assert.Equal(("Dahls Pils", 15, 45, 25, 1f), (dahls.Item.itemName, dahls.Item.minValue, dahls.Item.maxValue, dahls.Rarity, dahls.Item.weight));
            Assert.Equal(1.1f, Registered("Mr B Portrait").weight);

            // Colliders under the scan node's subtree are left out, and exactly one other enabled
            // collider must remain. Each prefab's PhysicsProp must also point at the very Item
            // that was registered.
            foreach (RegisteredScrap scrap in Items.Scrap)
            {
                GameObject prefab = scrap.Item.spawnPrefab;
                Transform scanNode = prefab.GetComponentInChildren<ScanNodeProperties>(true).transform;
                Collider[] enabled = prefab.GetComponentsInChildren<Collider>(true)
                    .Where(collider => collider.enabled && !collider.transform.IsChildOf(scanNode))
                    .ToArray();
                Assert.Single(enabled);
                Assert.Same(scrap.Item, prefab.GetComponent<PhysicsProp>().itemProperties);
            }
        }

        /// <summary>
        /// Each row swaps in one model size for an item whose collider follows its own rule, then
        /// compares the resulting box to three decimal places.
        /// </summary>
        [Theory]
        [InlineData("Dahls Pils", "Assets/BeerCans/Prefabs/Valmeno_DahlsCan.prefab", "0.1 0.5 0.1", 0.15f, 0.265f, 0.15f)]
        [InlineData("KIA Ceed Key", "Assets/CarKeys/Prefabs/Valmeno_KIACeed.prefab", "0.4 0.1 0.05", 0.25f, 0.24f, 0.15f)]
        [InlineData("Mr B Portrait", "Assets/Paintings/Prefabs/MrB_Painting.prefab", "0.8 2 0.1", 0.69f, 1.59f, 0.165f)]
        public void ColliderFollowsTheItemsSizeRule(string itemName, string assetPath, string modelSize,
            float x, float y, float z)
        {
            ChangeModel(assetPath, modelSize);

            StartGame();

            BoxCollider box = Registered(itemName).spawnPrefab.GetComponent<BoxCollider>();
            Assert.Equal(x, box.size.x, 3);
            Assert.Equal(y, box.size.y, 3);
            Assert.Equal(z, box.size.z, 3);
        }

        [Fact]
        public void BoltOutsideTheNetworkListIsFoundAmongLoadedItems()
        {
            // With the bolt gone from the network prefab list, all fifty must still register, so
            // the bolt is found among loaded items instead.
            StartGame(beforeFirstFrame: network => network.NetworkConfig.Prefabs.Prefabs.RemoveAt(0));

            Assert.Equal(50, Items.Scrap.Count);
        }

        [Fact]
        public void WithoutBigBoltNothingRegisters()
        {
            // Renaming the bolt's item leaves no bolt to find by name, and then nothing registers
            // at all.
            StartGame(beforeFirstFrame: network =>
                network.NetworkConfig.Prefabs.Prefabs[0].Prefab.GetComponent<PhysicsProp>().itemProperties.itemName = "Small bolt");

            Assert.Empty(Items.Scrap);
        }

        [Fact]
        public void MissingModelRegistersTheRestButLeavesTheScrapTable()
        {
            // Dropping the Duvel model's line leaves 49 items registered. The level's scrap
            // rarities must still match vanilla after a spawn.
            ChangeModel("Assets/Bottles/Prefabs/Valmeno_Duvel.prefab", null);
            StartGame();
            RoundManager round = SyroNia.Example.Host.CreateRound(1, 5);
            int[] vanilla = round.currentLevel.spawnableScrap.Select(entry => entry.rarity).ToArray();

            round.SpawnScrapInLevel();

            Assert.Equal(49, Items.Scrap.Count);
            Assert.Equal(vanilla, round.currentLevel.spawnableScrap.Select(entry => entry.rarity));
        }

        [Fact]
        public void SpawnedCopiesHaveNoHideFlags()
        {
            StartGame();
            RoundManager round = SyroNia.Example.Host.CreateRound(1, 20);

            round.SpawnScrapInLevel();

            // Only factory copies whose names start with Valmeno_ are checked, and at least one
            // must exist.
            GrabbableObject[] spawned = Resources.FindObjectsOfTypeAll<GrabbableObject>()
                .Where(grabbable => grabbable.isInFactory && grabbable.gameObject.name.StartsWith("Valmeno_"))
                .ToArray();
            Assert.NotEmpty(spawned);
            Assert.All(spawned, grabbable => Assert.Equal(HideFlags.None, grabbable.gameObject.hideFlags));
        }
    }
}
