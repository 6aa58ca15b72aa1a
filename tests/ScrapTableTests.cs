/*
 * Checks the scrap table the host builds before spawning. OwnWeights keeps the level entries whose
 * item is registered scrap and maps each item name to its weight. The first test expects the fifty
 * own entries to sum to four times the vanilla total, split by base rarity, and a second spawn to
 * leave them as they were. Other tests cover an all-zero vanilla table and a client, where the
 * list is left alone.
 */
using System.Collections.Generic;
using System.Linq;
using LethalLib.Modules;
using SyroNia.Example;
using Xunit;

namespace SyroNia.Tests
{
    /// <summary>
    /// J3: the 80/20 scrap table built before each spawn.
    /// </summary>
    public class ScrapTableTests : HostTest
    {
        private static Dictionary<string, int> OwnWeights(RoundManager round)
        {
            HashSet<Item> own = new HashSet<Item>(Items.Scrap.Select(scrap => scrap.Item));
            return round.currentLevel.spawnableScrap
                .Where(entry => own.Contains(entry.spawnableItem))
                .ToDictionary(entry => entry.spawnableItem.itemName, entry => entry.rarity);
        }

        [Fact]
        public void OwnScrapWeighsFourTimesVanillaSplitByRarityAndDoesNotStack()
        {
            StartGame();
            RoundManager round = Host.CreateRound(1, 5);
            int vanilla = round.currentLevel.spawnableScrap.Sum(entry => entry.rarity);

            round.SpawnScrapInLevel();
            Dictionary<string, int> first = OwnWeights(round);

            Assert.Equal(50, first.Count);
            Assert.Equal(vanilla * 4, first.Values.Sum());
            // With a vanilla total V, each item should get its rarity times 4V divided by the
            // summed base rarities. The result may be off by 1 for rounding, but it must never
            // fall below 1.
            float perRarity = vanilla * 4f / Items.Scrap.Sum(scrap => scrap.Rarity);
            Assert.All(Items.Scrap, scrap =>
            {
                Assert.True(first[scrap.Item.itemName] >= 1);
                Assert.InRange(first[scrap.Item.itemName], scrap.Rarity * perRarity - 1f, scrap.Rarity * perRarity + 1f);
            });
            // Taking the own weights from the full total must leave exactly the vanilla sum, so
            // vanilla weights are unchanged.
            Assert.Equal(vanilla, round.currentLevel.spawnableScrap.Sum(entry => entry.rarity) - first.Values.Sum());

            round.SpawnScrapInLevel();

            Assert.Equal(first, OwnWeights(round));
            // Fifty own entries plus the level's three vanilla ones make 53, so the second spawn
            // added nothing.
            Assert.Equal(53, round.currentLevel.spawnableScrap.Count);
        }

        [Fact]
        public void WithoutPositiveVanillaWeightOwnScrapKeepsBaseRarity()
        {
            StartGame();
            RoundManager round = Host.CreateRound(1, 5);
            foreach (SpawnableItemWithRarity entry in round.currentLevel.spawnableScrap)
                entry.rarity = 0;

            round.SpawnScrapInLevel();

            Dictionary<string, int> own = OwnWeights(round);
            // Four times a zero vanilla total would give zero, so each own entry must keep its
            // base rarity instead.
            Assert.All(Items.Scrap, scrap => Assert.Equal(scrap.Rarity, own[scrap.Item.itemName]));
        }

        [Fact]
        public void OnAClientTheTableIsUntouched()
        {
            StartGame(server: false);
            RoundManager round = Host.CreateRound(1, 5);
            List<SpawnableItemWithRarity> table = round.currentLevel.spawnableScrap;

            round.SpawnScrapInLevel();

            // On a client the level keeps the same list instance, still holding its three entries.
            Assert.Same(table, round.currentLevel.spawnableScrap);
            Assert.Equal(3, table.Count);
        }
    }
}
