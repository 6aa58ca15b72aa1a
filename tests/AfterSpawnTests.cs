/*
 * Starts a hosted game, spawns a round's scrap, then makes three copies after the spawn and runs
 * one second of frames. The test checks that a deactivated factory copy comes back on, that a
 * Pepsi Max copy set to 40 ends worth 1, and that a deactivated copy outside the factory stays
 * off.
 */
using SyroNia.Example;
using UnityEngine;
using Xunit;

namespace SyroNia.Tests
{
    /// <summary>
    /// J4: the pass over spawned scrap after SpawnScrapInLevel.
    /// </summary>
    public class AfterSpawnTests : HostTest
    {
        [Fact]
        public void OneSecondAfterTheSpawnFactoryScrapIsActiveAndPepsiMaxIsWorthOne()
        {
            StartGame();
            Host.CreateRound(1, 5).SpawnScrapInLevel();

            GrabbableObject inactive = Copy("Dahls Pils", true);
            inactive.gameObject.SetActive(false);
            GrabbableObject pepsi = Copy("Pepsi Max", true);
            pepsi.SetScrapValue(40);
            // This copy differs from the first only in isInFactory, so the pair shows that flag
            // alone decides reactivation.
            GrabbableObject outside = Copy("Dahls Pils", false);
            outside.gameObject.SetActive(false);
            MonoBehaviour.RunFrames(1f);

            Assert.True(inactive.gameObject.activeSelf);
            Assert.Equal(1, pepsi.scrapValue);
            Assert.False(outside.gameObject.activeSelf);
        }
    }
}
