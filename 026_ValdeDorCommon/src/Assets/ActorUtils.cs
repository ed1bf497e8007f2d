/*
 * Tears down Unity objects and memory: Destroy frees a GameObject along with material instances
 * its renderers own, Purge unloads unused assets and then forces a garbage collection, and
 * SetLayerRecursively applies one layer to a whole hierarchy. Purge keeps a static flag, so a call
 * made while a purge is running returns at once.
 */
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ValdeDor.Common.Assets
{
    public static class ActorUtils
    {
        /// <summary>
        /// True from the start of Purge until after GC.Collect; a second call during that time
        /// returns without waiting for the running purge.
        /// </summary>
        static bool _isPurging;

        public static void Destroy(GameObject actor)
        {
            var renderers = actor.GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                // materials return copies, the rest return instances.
                var sharedMats = renderer.materials;
                var mats = renderer.sharedMaterials;
                // Slots are compared by index, so the lengths must match; on a mismatch the
                // renderer is logged and skipped, leaving its materials undestroyed.
                if (sharedMats.Length != mats.Length)
                {
                    Debug.Log("Unexpected mismatch between and materials and sharedMaterials for Actor: " + actor.name);
                    continue;
                }

                for (int i = 0; i < sharedMats.Length; i++)
                {
                    // An entry that differs from the shared material in the same slot is taken as
                    // a per-renderer instance and destroyed here.
                    if (sharedMats[i] != mats[i])
                        UnityEngine.Object.Destroy(sharedMats[i]);
                }
            }

            UnityEngine.Object.Destroy(actor);
        }

        public static void Destroy(Texture texture)
        {
            UnityEngine.Object.Destroy(texture);
        }

        public static async Task Purge()
        {
            if (_isPurging)
            {
                return;
            }

            _isPurging = true;
            var task = Resources.UnloadUnusedAssets();
            // Polls the unload operation every 25 ms until it reports done, and only then
            // collects.
            while (task.isDone == false)
            {
                await Task.Delay(25);
            }

            GC.Collect();
            _isPurging = false;
        }

        /// <summary>
        /// A Unity extension method used to assign a layer to an Actor.  Assigns to all children of the Actor.
        /// </summary>
        /// <param name="actor">Target Actor</param>
        /// <param name="layer">Target Layer</param>
        public static void SetLayerRecursively(this GameObject actor, int layer)
        {
            actor.layer = layer;
            foreach (Transform child in actor.transform)
            {
                child.gameObject.SetLayerRecursively(layer);
            }
        }
    }
}
