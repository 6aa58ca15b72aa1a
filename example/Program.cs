using System;
using UnityEngine;

namespace SyroNia.Example
{
    /// <summary>
    /// Does the host's part in order: BepInEx loads the plug-in, the game starts, a round is played
    /// on Experimentation, a summary is printed and the plug-in is unloaded.
    /// </summary>
    public static class Program
    {
        private const int Seed = 16;
        private const int ScrapCount = 24;

        public static int Main()
        {
            GameObject plugin = Host.LoadPlugin();
            Host.CreateGame(true);
            // Zero seconds still runs one frame, which is when GameNetworkManager.Start gets
            // called.
            MonoBehaviour.RunFrames(0f);

            RoundManager round = Host.CreateRound(Seed, ScrapCount);
            round.GenerateNewFloor();
            round.SpawnScrapInLevel();
            // 16 s at 0.02 s a frame is 800 frames, during which Start calls and due coroutines
            // run.
            MonoBehaviour.RunFrames(16f);

            PrintSummary(round);

            UnityEngine.Object.Destroy(plugin);
            return 0;
        }

        private static void PrintSummary(RoundManager round)
        {
            Console.WriteLine();
            Console.WriteLine("== Summary ==");
            // currentDungeonType holds the level's interior id and is used as an index into the
            // flows, so id 4 gives Level3Flow.
            Console.WriteLine("Interior: " + round.dungeonFlowTypes[round.currentDungeonType].dungeonFlow.name +
                " (ID " + round.currentDungeonType + ")");

            foreach (GrabbableObject spawned in Resources.FindObjectsOfTypeAll<GrabbableObject>())
            {
                // SpawnScrapInLevel sets this flag on each item it spawns, while the prefabs built
                // by Host leave it false, so they are skipped.
                if (!spawned.isInFactory)
                    continue;

                Console.WriteLine("Spawned: " + spawned.itemProperties.itemName + " | value " + spawned.scrapValue +
                    " | active " + spawned.gameObject.activeSelf);

                foreach (Transform child in spawned.transform)
                {
                    if (child.name != "RoastedPig_Visual")
                        continue;

                    BoxCollider box = spawned.GetComponent<BoxCollider>();
                    Console.WriteLine("  Roasted Pig visual size " + child.GetComponentInChildren<Renderer>(true).bounds.size +
                        " | collider center " + box.center + " size " + box.size);
                }
            }
        }
    }
}
