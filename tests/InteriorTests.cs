/*
 * Checks the interior weights the game sees on the level's dungeonFlowTypes during
 * GenerateNewFloor. Generate attaches a test-owned Harmony postfix, SeeWeights, which copies the
 * rarities as they stand into seen and throws when fail is set. The patch is removed in a finally
 * block, so later tests run without it. CreateRound sets fail before the round exists. The asserts
 * then compare seen with the level's array and check that the level holds the same array instance
 * again.
 */
using System;
using System.Linq;
using HarmonyLib;
using SyroNia.Example;
using Xunit;

namespace SyroNia.Tests
{
    /// <summary>
    /// J5: interior weights on Experimentation. A postfix of the test's own reads the weights the
    /// game sees while it picks, and can make GenerateNewFloor throw.
    /// </summary>
    public class InteriorTests : HostTest
    {
        /// <summary>
        /// These are static because Harmony calls the static postfix with no test instance, so they
        /// carry values from the patch to the asserts.
        /// </summary>
        private static int[] seen;
        private static bool fail;

        /// <summary>
        /// Harmony fills __instance with the patched RoundManager. Throwing here makes
        /// GenerateNewFloor fail for its caller.
        /// </summary>
        private static void SeeWeights(RoundManager __instance)
        {
            seen = __instance.currentLevel.dungeonFlowTypes.Select(option => option.rarity).ToArray();
            if (fail)
                throw new InvalidOperationException("floor failed");
        }

        private RoundManager CreateRound(bool throwing)
        {
            StartGame();
            fail = throwing;
            return Host.CreateRound(1, 5);
        }

        private static void Generate(RoundManager round)
        {
            Harmony harmony = new Harmony("syronia.tests");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"),
                postfix: new HarmonyMethod(typeof(InteriorTests), nameof(SeeWeights)));
            try
            {
                round.GenerateNewFloor();
            }
            finally
            {
                // Only this test's Harmony ID is unpatched, so the plug-in's own patches on the
                // same method stay in place.
                harmony.UnpatchAll("syronia.tests");
            }
        }

        [Fact]
        public void GameSeesTwoHundredHundredHundredAndTheOriginalIsBackAfter()
        {
            RoundManager round = CreateRound(false);
            IntWithRarity[] original = round.currentLevel.dungeonFlowTypes;

            Generate(round);

            // Stored weights of 300, 30 and 20 must appear to the game as 200, 100 and 100, then
            // be back unchanged after the call.
            Assert.Equal(new[] { 200, 100, 100 }, seen);
            Assert.Same(original, round.currentLevel.dungeonFlowTypes);
            Assert.Equal(new[] { 300, 30, 20 }, original.Select(option => option.rarity));
        }

        [Theory]
        [InlineData("extra interior")]
        [InlineData("unknown flow name")]
        public void AnyOtherMixOrNameKeepsTheWeights(string change)
        {
            RoundManager round = CreateRound(false);
            SelectableLevel level = round.currentLevel;
            // A fourth option with rarity 10, or renaming the second flow, must each leave seen
            // equal to the weights taken before the call.
            if (change == "extra interior")
                level.dungeonFlowTypes = level.dungeonFlowTypes.Append(new IntWithRarity(2, 10, null)).ToArray();
            else
                round.dungeonFlowTypes[1].dungeonFlow.name = "Level9Flow";
            int[] weights = level.dungeonFlowTypes.Select(option => option.rarity).ToArray();

            Generate(round);

            Assert.Equal(weights, seen);
        }

        [Fact]
        public void WhenTheFloorThrowsTheOriginalIsBackAndTheErrorReachesTheCaller()
        {
            RoundManager round = CreateRound(true);
            IntWithRarity[] original = round.currentLevel.dungeonFlowTypes;

            Assert.Throws<InvalidOperationException>(() => Generate(round));

            // seen still holds the altered weights, so the change was in place when the postfix
            // threw, yet the original array is restored.
            Assert.Equal(new[] { 200, 100, 100 }, seen);
            Assert.Same(original, round.currentLevel.dungeonFlowTypes);
        }
    }
}
