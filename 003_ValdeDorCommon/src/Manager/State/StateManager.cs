/*
 * Turns change notifications from the StateData and AssetCache singletons into EventManager
 * events, passing the new value as the payload. The StateData hook is made in the private
 * constructor. The AssetCache hooks are attached only the first time Assets is read, so nothing
 * subscribes to the cache until some code asks for it. The collection handlers are kept in locals,
 * so the same delegate can be detached and reattached when the book or chapter changes. The
 * property path and the collection path for chapters, sparks and selected sparks raise the same
 * events.
 */
using System.Collections.Specialized;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Login;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Manager.State
{
    public class StateManager : Singleton<StateManager>
    {
        bool _assetCacheEventHandlersInitialized;

        /// <summary>
        /// Every read passes through the guard, so the cache's handlers are attached before the
        /// instance is handed out.
        /// </summary>
        public AssetCache Assets
        {
            get
            {
                EnsureAssetCacheEventHandlers();
                return Singleton<AssetCache>.Instance;
            }
        }
        /// <summary>
        /// Unlike Assets, these return their singletons directly without attaching any handlers.
        /// </summary>
        public StateData Data => Singleton<StateData>.Instance;
        public UserData User => Singleton<UserData>.Instance;

        private StateManager()
        {
            // Only CurrentState is forwarded; every other StateData property name falls to the
            // default case and raises nothing.
            Singleton<StateData>.Instance.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "CurrentState":
                        EventManager.TriggerEvent(CommonEventCatalog.OnCurrentStateChange, Singleton<StateData>.Instance.CurrentState);
                        break;
                    default:
                        break;
                }
            };
        }

        /// <summary>
        /// The body runs once per StateManager. The flag is set before any subscription is made, so
        /// a nested read of Assets during setup returns early instead of subscribing twice.
        /// </summary>
        void EnsureAssetCacheEventHandlers()
        {
            if (_assetCacheEventHandlersInitialized)
            {
                return;
            }

            AssetCache assetCache = Singleton<AssetCache>.Instance;
            _assetCacheEventHandlersInitialized = true;

            // Held in variables so that the identical delegate instance can later be removed with
            // -=; a new capturing lambda would not match and would detach nothing.
            NotifyCollectionChangedEventHandler onChaptersChanged = (_, _) => EventManager.TriggerEvent(CommonEventCatalog.OnChaptersLoadedChange, assetCache.LoadedChapters);
            NotifyCollectionChangedEventHandler onSparksChanged = (_, _) => EventManager.TriggerEvent(CommonEventCatalog.SparksLoaded, assetCache.LoadedSparks);

            assetCache.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "LoadedBook":
                        EventManager.TriggerEvent(CommonEventCatalog.OnBookLoadedChange, assetCache.LoadedBook);
                        // Subscribes to the collection current at this moment. Removing first
                        // keeps a book loaded again from getting a second handler.
                        assetCache.LoadedChapters.CollectionChanged -= onChaptersChanged;
                        assetCache.LoadedChapters.CollectionChanged += onChaptersChanged;
                        break;
                    case "LoadedChapters":
                        // Replacing the whole collection raises this event directly; changes
                        // inside the collection arrive through onChaptersChanged.
                        EventManager.TriggerEvent(CommonEventCatalog.OnChaptersLoadedChange, assetCache.LoadedChapters);
                        break;
                    case "Map":
                        EventManager.TriggerEvent(CommonEventCatalog.MapLoaded, assetCache.Map);
                        break;
                    case "LoadedSparks":
                        EventManager.TriggerEvent(CommonEventCatalog.SparksLoaded, assetCache.LoadedSparks);
                        break;
                    case "SelectedBook":
                        EventManager.TriggerEvent(CommonEventCatalog.OnBookSelectedChange, assetCache.SelectedBook);
                        break;
                    case "LoadedPlayer":
                        EventManager.TriggerEvent(CommonEventCatalog.OnPlayerLoadedChange, assetCache.LoadedPlayer);
                        break;
                    case "SelectedPlayer":
                        EventManager.TriggerEvent(CommonEventCatalog.OnPlayerSelectedChange, assetCache.SelectedPlayer);
                        break;
                    case "SelectedSparks":
                        EventManager.TriggerEvent(CommonEventCatalog.OnSelectionChanged, assetCache.SelectedSparks);
                        break;
                    default:
                        break;
                }
            };

            // The done event is raised first, and then onSparksChanged is reattached to the
            // LoadedSparks collection as it stands at that moment.
            assetCache.OnSelectedChapterChangeDone += (sender, chapter) =>
            {
                EventManager.TriggerEvent(CommonEventCatalog.OnChapterSelectedChangeDone, chapter);
                // Removing first keeps a chapter selected again from getting a second handler.
                assetCache.LoadedSparks.CollectionChanged -= onSparksChanged;
                assetCache.LoadedSparks.CollectionChanged += onSparksChanged;
            };

            assetCache.OnSelectedChapterChangeStart += (sender, chapter) =>
            {
                EventManager.TriggerEvent(CommonEventCatalog.OnChapterSelectedChangeStart, chapter);
            };

            // These are the first hookups, made on the collections present when setup runs; later
            // book and chapter changes redo them through the handlers above.
            assetCache.LoadedChapters.CollectionChanged += onChaptersChanged;

            assetCache.LoadedSparks.CollectionChanged += onSparksChanged;

            // This handler is not kept in a variable and is never removed, so it stays bound to
            // the SelectedSparks collection present at setup. A SelectedSparks property change
            // raises the same OnSelectionChanged event.
            assetCache.SelectedSparks.CollectionChanged += (sender, args) =>
            {
                EventManager.TriggerEvent(CommonEventCatalog.OnSelectionChanged, assetCache.SelectedSparks);
            };
        }
    }
}
