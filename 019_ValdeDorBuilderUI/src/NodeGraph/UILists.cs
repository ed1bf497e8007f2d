/*
 * Keeps one bindable UI wrapper for each asset object and exposes read-only bindable lists of
 * books, maps, chapters and sparks, taken from the state manager's current assets. A single static
 * dictionary maps each source object to its wrapper. Every list converter and every GetBindable
 * call goes through GetOrCreateBindableAsset, so the same asset gets the same wrapper wherever it
 * appears. The lists read their contents through getter lambdas and are re-polled when the
 * matching event-manager event fires. Lists built with the remove flag set unbind a wrapper and
 * drop its entry when that element leaves the list.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public static class UILists
    {
        /// <summary>
        /// Keyed by the source asset, compared with that object's own Equals and GetHashCode. Every
        /// list and lookup below shares it, so removing an entry affects all of them.
        /// </summary>
        private static readonly Dictionary<object, object> dict = new();
        private static readonly HashSet<object> existingAssets = new();
        
        public static IBindableListRO<BindableBook> LoadedBooks { get; }
        public static IBindableListRO<BindableMap> LoadedMaps { get; }
        
        public static IBindableListRO<BindableChapter> StartChapters { get; }
        public static IBindableListRO<BindableChapter> EndChapters { get; }
        
        public static IBindableListRO<BindableSpark> LoadedSparks { get; }
        public static IBindableListRO<BindableSpark> SelectedSparks { get; }
        public static ChapterStart ChapterStartConnectable { get; } = new();
        public static ChapterEnd ChapterEndConnectable { get; } = new();
        
        
        /// <summary>
        /// Builds all lists first, then subscribes. The IPoll casts need the returned list objects
        /// to implement IPoll; otherwise the type initializer throws InvalidCastException on first
        /// use of the class.
        /// </summary>
        static UILists()
        {
            // The getter lambdas read StateManager at each poll, not once here. The flag true
            // means a replaced book or map has its wrapper unbound and removed from the
            // dictionary.
            LoadedBooks = CreateSingleElementListConverter<Book, BindableBook>(
                dict, true,
                () => Singleton<StateManager>.Instance.Assets.LoadedBook);

            LoadedMaps = CreateSingleElementListConverter<Map, BindableMap>(
                dict,
                true,
                () => Singleton<StateManager>.Instance.Assets.Map);
            
            // With the flag false, a start chapter's wrapper stays bound in the dictionary after
            // the chapter changes. No event listener is added here for this list or for
            // EndChapters.
            StartChapters = CreateSingleElementListConverter<Chapter, BindableChapter>(
                dict, false,
                () => Singleton<StateManager>.Instance.Assets.LoadedBook.ChapterStart);
            
            EndChapters = CreateListConverter<Chapter, BindableChapter>(
                dict, false,
                () => Singleton<StateManager>.Instance.Assets.LoadedBook.ChaptersEnd);
            
            LoadedSparks = CreateListConverter<Spark, BindableSpark>(
                dict, true,
                () => Singleton<StateManager>.Instance.Assets.LoadedSparks);
            
            // Selected sparks share the dictionary with LoadedSparks, so a spark in both lists has
            // one wrapper. The false flag keeps a deselected spark's wrapper bound for
            // LoadedSparks.
            SelectedSparks = CreateListConverter<Spark, BindableSpark>(
                dict, false,
                () => Singleton<StateManager>.Instance.Assets.SelectedSparks);
            
            // Each listener ignores the event payload and only re-polls the list, which then
            // re-reads its getter.
            SubscribeToEventManager(CommonEventCatalog.OnBookLoadedChange, ((IPoll)LoadedBooks).Poll);
            SubscribeToEventManager(CommonEventCatalog.MapLoaded, ((IPoll)LoadedMaps).Poll);
            SubscribeToEventManager(CommonEventCatalog.SparksLoaded, ((IPoll)LoadedSparks).Poll);
            SubscribeToEventManager(CommonEventCatalog.OnSelectionChanged, ((IPoll)SelectedSparks).Poll);
        }

        public static BindableBook GetBindableBook(Book sourceAsset)
            => GetOrCreateBindableAsset<Book, BindableBook>(dict, sourceAsset);
        
        public static BindableMap GetBindableMap(Map sourceAsset)
            => GetOrCreateBindableAsset<Map, BindableMap>(dict, sourceAsset);
        
        public static BindableChapter GetBindableChapter(Chapter sourceAsset)
            => GetOrCreateBindableAsset<Chapter, BindableChapter>(dict, sourceAsset);
        
        public static BindableSpark GetBindableSpark(Spark sourceAsset)
            => GetOrCreateBindableAsset<Spark, BindableSpark>(dict, sourceAsset);

        /// <summary>
        /// Declared as extension methods, so they can be called directly on an ICause or IEffect.
        /// </summary>
        public static BindableCause GetBindableCause(this ICause sourceAsset)
            => GetOrCreateBindableAsset<ICause, BindableCause>(dict, sourceAsset);
        
        public static BindableEffect GetBindableEffect(this IEffect sourceAsset)
            => GetOrCreateBindableAsset<IEffect, BindableEffect>(dict, sourceAsset);

        /// <summary>
        /// Arms are tried in order. An object implementing both ICause and IEffect is kept out of
        /// the cause arm and wrapped as an effect. Null or any other type falls to the discard and
        /// yields null.
        /// </summary>
        public static IAsset GetBindableAsset(object source) 
            => source switch
            {
                Book book => GetBindableBook(book),
                Map map => GetBindableMap(map),
                Chapter chapter => GetBindableChapter(chapter),
                Spark spark => GetBindableSpark(spark),
                ICause cause when cause is not IEffect => GetBindableCause(cause),
                IEffect effect => GetBindableEffect(effect),
                _ => null
            };
        
        /// <summary>
        /// Only the dictionary entry is removed and the wrapper is not unbound here. A later
        /// request for the same target creates and binds a new wrapper.
        /// </summary>
        public static void RemoveBindableCause(BindableCause bindableAsset) => dict.Remove(bindableAsset.Target);
        public static void RemoveBindableEffect(BindableEffect bindableAsset) => dict.Remove(bindableAsset.Target);


        private static TAssetBinder GetOrCreateBindableAsset<TAsset, TAssetBinder>(
            Dictionary<object, object> sourceAssetsToAssetBinders, 
            TAsset asset)
            where TAsset : class
            where TAssetBinder : class, IBind<TAsset>, new()
        {
            // A single-element list holds null while its asset is not loaded (a chapter's map
            // before a book is open); that element has no wrapper.
            if (asset == null) return null;
            if (!sourceAssetsToAssetBinders.TryGetValue(asset, out var binder))
            {
                var localBindableAsset = new TAssetBinder();
                // Adding before Bind means a lookup of this asset made while Bind runs finds this
                // wrapper instead of creating a second one.
                sourceAssetsToAssetBinders.TryAdd(asset, localBindableAsset);
                localBindableAsset.Bind(asset);

                binder = localBindableAsset;
            }

            // If the asset was first wrapped with a different wrapper type, the as cast yields
            // null rather than throwing.
            return binder as TAssetBinder;
        }

        
        private static IBindableListRO<TAssetBinder> CreateListConverter<TAsset, TAssetBinder>(
            Dictionary<object, object> sourceAssetsToAssetBinders, bool deInitializeElementOnRemove, Func<IReadOnlyList<TAsset>> getList)
            where TAsset : class
            where TAssetBinder : class, IBind<TAsset>, new()
        {
            // ListPull wraps the getter, so the source list is read again on each poll.
            var list = new ListPull<TAsset>(getList);
            
            return new ListBinder<TAsset, TAssetBinder>(
                asset => GetOrCreateBindableAsset<TAsset, TAssetBinder>(sourceAssetsToAssetBinders, asset), 
                (_, binder) =>
                {
                    // The dictionary key is read from Target before Unbind is called. Removing it
                    // makes the next request for that asset build and bind a fresh wrapper.
                    if (deInitializeElementOnRemove)
                    {
                        var element = binder.Target;
                        binder.Unbind();
                        sourceAssetsToAssetBinders.Remove(element);
                    }
                },
                list);
        }
        
        private static IBindableListRO<TAssetBinder> CreateSingleElementListConverter<TAsset, TAssetBinder>(
            Dictionary<object, object> sourceAssetsToAssetBinders, 
            bool deInitializeElementOnRemove, 
            Func<TAsset> getAsset)
            where TAsset : class
            where TAssetBinder : class, IBind<TAsset>, new()
        {
            // The getter is wrapped as a read-only property, then as a single-element list, then
            // as a pull list, so each poll re-reads getAsset.
            return new ListBinder<TAsset, TAssetBinder>(
                asset => GetOrCreateBindableAsset<TAsset, TAssetBinder>(sourceAssetsToAssetBinders, asset),
                (_, binder) =>
                {
                    // A null asset maps to a null wrapper, so a removed null element is skipped
                    // rather than dereferenced.
                    if (deInitializeElementOnRemove && binder != null)
                    {
                        var element = binder.Target;
                        binder.Unbind();
                        
                        sourceAssetsToAssetBinders.Remove(element);
                    }
                },
                new ListPull<TAsset>(new SingleElementListRO<TAsset>(new PropertyWrapperRO<TAsset>(() => getAsset())))
            );
        }

        private static ParamSync<TAssetBinder> CreateParamSync<TAsset, TAssetBinder>(
            Dictionary<object, object> sourceAssetsToAssetBinders, 
            Func<TAsset> getAsset)
            where TAsset : class
            where TAssetBinder : class, IBind<TAsset>, new()
        {
            // Each read of the wrapped property calls getAsset and maps the result through the
            // dictionary. The wrapper returned therefore follows whichever asset is current, and a
            // null asset gives a null wrapper.
            return new ParamSync<TAssetBinder>(
                new PropertyWrapper<TAssetBinder>(() => GetOrCreateBindableAsset<TAsset, TAssetBinder>(sourceAssetsToAssetBinders, getAsset())));
        }
        
        private static void SubscribeToEventManager(CommonEventCatalog evt, Action action)
        {
            // The action runs only through ActionOnSuccess, and the event argument is discarded.
            var listener = new EventListenerResponder { ActionOnSuccess = _ => action() };
            EventManager.AddListener(evt, listener);
        }
    }
}
