/*
 * Waits until its network object is spawned and sits in a valid scene, then once rescales a child
 * named RoastedPig_Visual so its longest world-space side is 0.90 units. It then fits the object's
 * BoxCollider around the result. Start handles the waiting, and CorrectSize measures the
 * renderers, scales, remeasures in local space and writes the collider.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SyroNia
{
    /// <summary>
    /// Når objektet er spawnet over nettverk, justeres visuell lengde og kollisjonsboks én gang.
    /// </summary>
    public class ValmenoPigRuntimeScale : MonoBehaviour
    {
        /// <summary>
        /// Polls up to 60 times at 0.1 s, about 6 s in all. If the object is still not spawned or
        /// has no valid scene after that, no resize happens.
        /// </summary>
        private IEnumerator Start()
        {
            NetworkObject network = GetComponent<NetworkObject>();
            for (int attempt = 0; attempt < 60; attempt++)
            {
                if (network != null && network.IsSpawned && gameObject.scene.IsValid())
                    break;

                yield return new WaitForSeconds(0.1f);
            }

            if (network == null || !network.IsSpawned || !gameObject.scene.IsValid())
                yield break;

            yield return new WaitForSeconds(0.2f);
            CorrectSize();
        }

        private void CorrectSize()
        {
            Transform visual = null;
            // Enumerating a Transform visits direct children only, so a deeper object with that
            // name is not found.
            foreach (Transform child in transform)
            {
                if (child.name == "RoastedPig_Visual")
                {
                    visual = child;
                    break;
                }
            }

            if (visual == null)
                return;

            // The true argument includes renderers on inactive objects, and only the component's
            // enabled flag filters them below.
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            Bounds before = new Bounds();
            bool hasBounds = false;

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                    continue;

                if (!hasBounds)
                {
                    before = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    before.Encapsulate(renderer.bounds);
                }
            }

            if (!hasBounds)
                return;

            // The longest side of the combined world box is taken as the length. Example: 1.8
            // gives a factor of 0.90 / 1.8 = 0.5, halving the visual's scale. Near-zero lengths
            // are skipped to avoid dividing by almost nothing.
            float currentLength = Mathf.Max(before.size.x, Mathf.Max(before.size.y, before.size.z));
            if (currentLength < 0.00001f)
                return;

            float factor = 0.90f / currentLength;
            visual.localScale *= factor;

            // Reberegn visuell boks til kroppens lokale rom, ikke verdensrommet.
            Bounds after = new Bounds();
            bool hasAfterBounds = false;
            // Each renderer's world box is expanded to its eight corners, and each corner is moved
            // into this object's local space, because a BoxCollider's center and size are local
            // values.
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                    continue;

                Bounds rendererBounds = renderer.bounds;
                Vector3 min = rendererBounds.min;
                Vector3 max = rendererBounds.max;

                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int z = 0; z < 2; z++)
                        {
                            Vector3 corner = new Vector3(
                                x == 0 ? min.x : max.x,
                                y == 0 ? min.y : max.y,
                                z == 0 ? min.z : max.z
                            );
                            Vector3 local = transform.InverseTransformPoint(corner);
                            if (!hasAfterBounds)
                            {
                                after = new Bounds(local, Vector3.zero);
                                hasAfterBounds = true;
                            }
                            else
                            {
                                after.Encapsulate(local);
                            }
                        }
                    }
                }
            }

            // Juster kollisjonsboksens senter og størrelse til den visuelle boksen
            BoxCollider col = GetComponent<BoxCollider>();
            if (col != null && hasAfterBounds)
            {
                col.center = after.center;
                // Each axis gets 0.09 of padding and a floor of 0.15, so a box of 0.9 × 0.4 × 0.02
                // becomes 0.99 × 0.49 × 0.15.
                col.size = new Vector3(
                    Mathf.Max(after.size.x + 0.09f, 0.15f),
                    Mathf.Max(after.size.y + 0.09f, 0.15f),
                    Mathf.Max(after.size.z + 0.09f, 0.15f)
                );

            }

            Debug.Log("[VALMENO PIG RUNTIME] Før=" + currentLength.ToString("F3") + " m | skaleringsfaktor=" + factor.ToString("F3") + " | ønsket lengde=" + 0.90f.ToString("F2") + " m");
        }
    }
}
