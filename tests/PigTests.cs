/*
 * Checks the roasted pig's size fix. StretchedPig copies the registered pig and doubles its
 * visual's scale, so there is something to undo, and Visual finds the child named
 * RoastedPig_Visual. A pig spawned over the network must end with its longest side at 0.90 and a
 * refitted box collider. A pig never spawned must keep its stretched size and collider through
 * seven seconds of frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SyroNia.Tests
{
    /// <summary>
    /// J6: the roasted pig's size fix once it has spawned over the network.
    /// </summary>
    public class PigTests : HostTest
    {
        private static GrabbableObject StretchedPig()
        {
            GrabbableObject pig = Copy("Roasted Pig", true);
            Transform visual = Visual(pig).transform;
            visual.localScale = visual.localScale * 2f;
            return pig;
        }

        private static Renderer Visual(GrabbableObject pig)
        {
            return pig.transform.Cast<Transform>().Single(child => child.name == "RoastedPig_Visual").GetComponent<Renderer>();
        }

        [Fact]
        public void SpawnedPigEndsNinetyCentimetresLongWithItsColliderFitted()
        {
            // Scaling a 2 by 1 by 0.5 model so its longest side is 0.90 gives 0.90, 0.45 and
            // 0.225. The expected collider of 0.99, 0.54 and 0.315 is 0.09 larger on each axis.
            ChangeModel("Assets/RoastedPig/Prefabs/Valmeno_RoastedPig.prefab", "2 1 0.5");
            StartGame();
            GrabbableObject pig = StretchedPig();
            pig.GetComponent<Unity.Netcode.NetworkObject>().Spawn();

            MonoBehaviour.RunFrames(1f);

            Vector3 size = Visual(pig).bounds.size;
            Assert.Equal(0.90f, Mathf.Max(size.x, size.y, size.z), 4);
            BoxCollider box = pig.GetComponent<BoxCollider>();
            Assert.Equal(0.99f, box.size.x, 4);
            Assert.Equal(0.54f, box.size.y, 4);
            Assert.Equal(0.315f, box.size.z, 4);
        }

        [Fact]
        public void PigThatNeverSpawnsIsLeftAsItIs()
        {
            StartGame();
            GrabbableObject pig = StretchedPig();
            Vector3 collider = pig.GetComponent<BoxCollider>().size;

            // No Spawn call is made here, so however many frames run, the fix must not touch this
            // pig.
            MonoBehaviour.RunFrames(7f);

            Assert.Equal(1.8f, Visual(pig).bounds.size.x, 4);
            Assert.Equal(collider, pig.GetComponent<BoxCollider>().size);
        }
    }
}
