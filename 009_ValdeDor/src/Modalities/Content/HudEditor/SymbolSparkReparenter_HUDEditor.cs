/*
 * Attaches a HUDWidget to Symbol sparks of the selected chapter as its spark collection reports
 * changes. OnEnable builds a chain of bonds: the AssetCache's SelectedChapter property, then that
 * chapter's Sparks collection, then a collection handler. It then points SymbolSparkReparenter at
 * the serialized parent and binds the chain, and OnDisable disposes it. Each spark the handler
 * receives that is a BackgroundSpark is also handed to the HUDCanvas.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.Assertions;

namespace Modalities.Content.HudEditor
{
    /// <summary>
    /// Manages HUD widget creation
    /// </summary>
    [RequireComponent(typeof(HUDCanvas))]
    public class SymbolSparkReparenter_HUDEditor : MonoBehaviour
    {
        [SerializeField]
        Transform parent;

        private HUDCanvas hudCanvas;
        private IBond loadedSparksBond;

        private static IReadOnlyList<Spark> LoadedSparks =>
            Singleton<AssetCache>.Instance.SelectedChapter.Sparks;

        private void OnEnable()
        {
            Check.Dependency(this, parent);

            if (!hudCanvas)
                hudCanvas = GetComponent<HUDCanvas>();

            // Created only on the first enable and reused on later ones.
            loadedSparksBond ??= new PropertyBond<AssetCache, Chapter>(nameof(AssetCache.SelectedChapter),
                new PropertyBond<Chapter, ObservableCollection<Spark>>(nameof(Chapter.Sparks),
                    new CollectionBond(TryAddHUDWidget)));

            SymbolSparkReparenter.Instance.Parent = parent;
            loadedSparksBond.Bind(Singleton<AssetCache>.Instance);
        }

        private void OnDisable()
        {
            loadedSparksBond.Dispose();
        }

        /// <summary>
        /// Collection-change handler that passes the loaded sparks and the change args to
        /// BindingFunctions, with the single-spark overload as the callback.
        /// </summary>
        private void TryAddHUDWidget(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => BindingFunctions.InitializeElements(LoadedSparks, e, TryAddHUDWidget);

        private void TryAddHUDWidget(Spark spark)
        {
            // Check if we've placed a background spark (we don't have a spark count so we can't tell if we've added previously)
            if (spark is BackgroundSpark backgroundSpark)
                hudCanvas.SetBackgroundSpark(backgroundSpark);

            if (spark is not Symbol symbol)
                return;

            // Check for existing widget otherwise add one
            HUDWidget existingWidget = symbol.Actor.GetComponent<HUDWidget>();
            // Reusing an existing widget means a spark handled twice gets Setup again rather than
            // a second HUDWidget.
            if (existingWidget == null)
                existingWidget = symbol.Actor.AddComponent<HUDWidget>();

            existingWidget.Setup(hudCanvas, symbol);
        }
    }
}
