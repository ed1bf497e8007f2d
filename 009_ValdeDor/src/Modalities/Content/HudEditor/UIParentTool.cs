/*
 * Editor context-menu action that adds the GUID of each Symbol spark in the scene to the first
 * screen-space UI container spark it finds. PerformParenting collects SparkRef components and asks
 * TryFindContainer for a container. It then appends each symbol's GUID to that container's
 * SparkGuidsContained list.
 */
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy;
using UIContainer = ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using System.Linq;
using UnityEngine;

namespace Modalities.Content.HudEditor
{
    public class UIParentTool : MonoBehaviour
    {
        [ContextMenu("PerformParenting")]
        void PerformParenting()
        {
            var sparkRefs = FindObjectsByType<SparkRef>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            if (!TryFindContainer(sparkRefs, out UIContainer.ScreenSpaceUISpark container))
            {
                // If no active container exists, the search is repeated with inactive objects
                // included. Because sparkRefs is replaced, symbols on inactive objects are then
                // added as well.
                sparkRefs = FindObjectsByType<SparkRef>(FindObjectsInactive.Include, FindObjectsSortMode.None);

                if (!TryFindContainer(sparkRefs, out container))
                {
                    LogUtility.LogWarning("No container found.");
                    return;
                }
            }

            foreach (var sparkRef in sparkRefs)
            {
                if (sparkRef.Spark is Symbol symbol)
                {
                    var guid = symbol.GuidInstance.ToString();

                    // The Contains check keeps the list free of duplicates, so running the action
                    // again adds only new symbols.
                    if (!container.SparkGuidsContained.Contains(guid))
                    {
                        container.SparkGuidsContained.Add(guid);
                    }
                }
            }
        }

        private bool TryFindContainer(SparkRef[] sparkRefs, out UIContainer.ScreenSpaceUISpark container)
        {
            // With FindObjectsSortMode.None the result order is unspecified, so when several
            // containers exist, which one is picked is not defined. The ?. operator yields null
            // when nothing matches, and TryFindContainer then returns false.
            var firstContainer = sparkRefs.FirstOrDefault(s => s.Spark is UIContainer.ScreenSpaceUISpark)?.Spark;
            container = firstContainer as UIContainer.ScreenSpaceUISpark;

            return container != null;
        }
    }
}
