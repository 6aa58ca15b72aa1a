/*
 * Clears every hide flag on its GameObject as soon as it wakes.
 */
using UnityEngine;

namespace SyroNia
{
    public class ValmenoSpawnCleanup : MonoBehaviour
    {
        private void Awake()
        {
            gameObject.hideFlags = HideFlags.None;
        }
    }
}
