/*
 * A MonoBehaviour that links a scene GameObject back to the asset that owns it. TAssetRef is the
 * concrete component type, which lets the static helpers find and add the right component.
 */
using System.Linq;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Common
{
    public abstract class AssetRef<TAsset, TAssetRef> : MonoBehaviour where TAsset : Asset where TAssetRef : AssetRef<TAsset, TAssetRef>
    {
        public TAsset Asset { get; private set; }

        /// <summary>
        /// Returns the TAsset that is managing the given actor if it exists.
        /// </summary>
        public static TAsset AsAsset(GameObject go)
        {
            // This checks the object itself and then recurses up through its parents, so any
            // descendant of an attached actor resolves to the same asset. Reaching the root with
            // no component yields null.
            var assetRef = go.GetComponent<TAssetRef>();
            if (assetRef != null)
                return assetRef.Asset;

            // try parent
            if (go.transform.parent != null)
                return AsAsset(go.transform.parent.gameObject);

            return default;
        }

        public static void Attach(TAsset asset, GameObject actor)
        {
            actor.name = asset.Name;
            var assetRefs = actor.GetComponents<TAssetRef>();

            // With two or more components present, nothing is reassigned and only a warning is
            // logged.
            if (!assetRefs.Any())
                actor.AddComponent<TAssetRef>().Asset = asset;
            else if (assetRefs.Length > 1)
                Debug.LogWarning("Encountered multiple asset components: " + asset.Name);
            else
                assetRefs[0].Asset = asset;
        }
    }
}
