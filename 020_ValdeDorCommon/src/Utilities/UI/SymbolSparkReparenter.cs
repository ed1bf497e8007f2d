/*
 * Moves spark actors under a shared parent transform. At Start it becomes the single Instance and
 * binds to the selected chapter's spark collection, so loaded sparks and later additions reach
 * Reparent. Setting Parent applies the new parent to all loaded sparks. Reparent does nothing when
 * useUIGroups is set, and otherwise moves only Symbol sparks.
 */
using System.Collections.Specialized;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Temporary utility script to help organize sparks in the scene by moving
    /// symbol sparks under a common parent.
    /// </summary>
    public class SymbolSparkReparenter : MonoBehaviour
    {
        [SerializeField]
        private bool useUIGroups;

        [SerializeField]
        private Transform defaultParent;

        private IBond loadedSparksBond;
        private Transform parent;

        public static SymbolSparkReparenter Instance { get; private set; }
        
        public Transform Parent
        {
            // Falls back to defaultParent when no parent is set or the assigned one has been
            // destroyed.
            get => parent ? parent : defaultParent;
            set {
                parent = value;
                LoadedSparks.ForEach(Reparent);
            }
        }

        private static System.Collections.Generic.IReadOnlyList<Spark> LoadedSparks => Singleton<AssetCache>.Instance.SelectedChapter.Sparks;

        private void Start()
        {
            // If other instances of this object already exist, replace them with the new one
            // leaving only the last instantiated one on the scene.
            if (Instance && Instance != this)
            {
                Debug.LogWarning($"There are more than one {typeof(SymbolSparkReparenter)} in the scene. There should be " +
                                 "at most one. Destroying the previous instance on the GameObject " +
                                 $"{Instance.gameObject.name} and making this instance on the GameObject " +
                                 $"{gameObject.name} be the main Instance.");
                // Destroys only the earlier component, not its GameObject.
                Destroy(Instance);
            }
            Instance = this;

            Check.Dependency(this, defaultParent);

            // The nested bonds follow AssetCache.SelectedChapter, then that chapter's Sparks
            // collection, and end in the collection handler.
            loadedSparksBond ??= new PropertyBond<AssetCache, Chapter>(nameof(AssetCache.SelectedChapter),
                new PropertyBond<Chapter, System.Collections.ObjectModel.ObservableCollection<Spark>>(nameof(Chapter.Sparks),
                    new CollectionBond(Reparent)));
            
            loadedSparksBond.Bind(Singleton<AssetCache>.Instance);
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            // The bond is null if Start never ran.
            loadedSparksBond?.Dispose();
        }

        private void Reparent(object sender, NotifyCollectionChangedEventArgs e)
        {
            BindingFunctions.InitializeElements(LoadedSparks, e, Reparent);
        }

        private void Reparent(Spark spark)
        {
            if (useUIGroups)
                return;
            switch (useUIGroups)
            {
                case false when spark is not Symbol:
                    return;
                default:
                    // worldPositionStays is false, so the actor keeps its local transform values
                    // relative to the new parent.
                    spark.Actor.transform.SetParent(Parent, false);
                    break;
            }
        }
    }
}
