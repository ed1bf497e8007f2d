/*
 * Holds symbols under one UI transform, chosen by GUID strings, and builds a world-space canvas
 * entity that owns one such holder. UIContainer watches the asset cache's loaded sparks and its
 * own GUID list; on a change it re-parents matching symbols under ContainerTransform and records
 * them in SparksContained, and a chapter change suspends that watching. WorldSpaceUIContainer
 * builds the Canvas, background and Content child, hands Content and its GUID trait to a
 * UIContainer, and sizes the canvas from its resolution trait.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer
{
    public class UIContainer
    {
        //An actual container for Symbols holding UI Elements

        //Transform the content is stored in
        public Transform ContainerTransform;
        //The transform the content came from (null if object was destroyed)
        public Transform SourceTransform;
        //Dimensions, in pixels, that Content gets stretched to. Auto-generated if 0.
        public Vector2 CanvasResolution = Vector2.zero;

        //Event for container name changes
        public Action<string> OnContainerNameChanged;

        private string _containerName;
        //Name of this Container.
        public string Name
        {
            get => _containerName;
            set
            {
                // Equal values return early, so OnContainerNameChanged fires only on a real
                // change; setting the same name twice raises it once.
                if (_containerName == value) return;
                _containerName = value;
                OnContainerNameChanged?.Invoke(value);
            }
        }

        //List of GUIDs indicating Symbols that belong in this Container.
        public TraitList<string> SparkGuidsContained { get; } = CreateSparkGuidsContainedTrait();

        /// <summary>
        /// Each call returns a new list, so UIContainer and WorldSpaceUIContainer can each build
        /// the same display-only trait.
        /// </summary>
        public static TraitList<string> CreateSparkGuidsContainedTrait()
        {
            return new TraitList<string>("Sparks Contained")
            {
                IsDisplayOnly = true,
                DisplayFormatter = GetContainedSparkDisplayName
            };
        }

        /// <summary>
        /// A parseable GUID shows the cached spark's name; an unparseable string or a GUID with no
        /// loaded spark is shown as the raw string, so "abc" stays "abc".
        /// </summary>
        private static string GetContainedSparkDisplayName(string sparkGuid)
        {
            if (!Guid.TryParse(sparkGuid, out var parsedGuid))
            {
                return sparkGuid;
            }

            return Singleton<AssetCache>.Instance.LoadedSparks.FirstOrDefault(x => x.GuidInstance == parsedGuid)?.NameInstance ?? sparkGuid;
        }

        //Actual Symbols contained here.
        [JsonIgnore]
        public readonly List<Spark> SparksContained = new List<Spark>();
        
        /// <summary>
        /// Guards Suspend and Resume so the three handlers are attached at most once; attaching
        /// twice would run each handler twice per event.
        /// </summary>
        private bool _isTrackingLoadedSparks;

        /// <summary>
        /// The caller's trait replaces the default list from the property initializer, so it is the
        /// one that is watched. SourceTransform is the content's parent at construction time.
        /// </summary>
        public UIContainer(Transform contentTransform, TraitList<string> sparkGuidsContained)
        {
            ContainerTransform = contentTransform;
            SourceTransform = contentTransform.parent;
            SparkGuidsContained = sparkGuidsContained;

            // While an uncommitted deferred activation is current, subscribing and the first scan
            // wait until it completes; otherwise they happen now.
            if (DeferredActivation.Current is {IsCommitted: false})
            {
                DeferredActivation.Current.OnCompleted(ResumeLoadedSparksTracking);
            }
            else
            {
                ResumeLoadedSparksTracking();
            }
        }

        /// <summary>
        /// After this, cache and GUID-list changes no longer add or remove symbols here until
        /// ResumeLoadedSparksTracking runs again.
        /// </summary>
        internal void SuspendLoadedSparksTracking()
        {
            if (_isTrackingLoadedSparks == false) return;

            Singleton<AssetCache>.Instance.LoadedSparks.CollectionChanged -= OnLoadedSparksChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeStart -= UnsubscribeFromOldChapter;
            SparkGuidsContained.ValueChanged -= OnSparkGuidsContainedValueChanged;
            _isTrackingLoadedSparks = false;
        }

        internal void ResumeLoadedSparksTracking()
        {
            if (_isTrackingLoadedSparks == true) return;

            Singleton<AssetCache>.Instance.LoadedSparks.CollectionChanged += OnLoadedSparksChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeStart += UnsubscribeFromOldChapter;
            SparkGuidsContained.ValueChanged += OnSparkGuidsContainedValueChanged;
            _isTrackingLoadedSparks = true;

            // Subscriptions only report later changes, so sparks already loaded are picked up by a
            // full scan here.
            CheckCurrentlyLoadedSparks();
        }

        //Stop referencing old Chapter
        private void UnsubscribeFromOldChapter(object sender, Chapter e)
        {
            SuspendLoadedSparksTracking();                //Forget referencing old Chapter stuff
        }

        //Check loaded sparks after Guids changed
        private void OnSparkGuidsContainedValueChanged(ObservableCollection<string> a)
        {
            CheckCurrentlyLoadedSparks();
        }

        //Add Sparks and Symbols, provided from list, to Container
        internal void CheckSparksLoadedFromList(IEnumerable<Spark> sparksLoaded)
        {
            // A spark passes only if its GUID is already listed, so AddSparkToContainer never
            // appends to SparkGuidsContained during this loop.
            var sparksShouldAdd = sparksLoaded.Where(x => SparkGuidsContained.Contains(x.GuidInstance.ToString()));
            foreach (var sparkShouldAdd in sparksShouldAdd)
            {
                AddSparkToContainer(sparkShouldAdd);
            }
        }

        internal void CheckCurrentlyLoadedSparks()
        {
            var sparksShouldAdd = Singleton<AssetCache>.Instance.LoadedSparks.Where(x => SparkGuidsContained.Contains(x.GuidInstance.ToString()));
            foreach (var sparkShouldAdd in sparksShouldAdd)
            {
                AddSparkToContainer(sparkShouldAdd);
            }
        }

        //Update Symbols in Container when changed
        //Add if should add and not contained
        //Remove if no longer required & is present
        internal void OnLoadedSparksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset event carries no item lists, so the whole cache is rescanned. Replace and
            // Move actions match none of the branches and are ignored.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                CheckCurrentlyLoadedSparks();
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    if (item is Symbol symbol)
                    {
                        if (SparkGuidsContained.Contains(symbol.GuidInstance.ToString()))
                        {
                            AddSparkToContainer(symbol);
                        }
                    }
                }
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    if (item is Spark spark)
                    {
                        if (SparkGuidsContained.Contains(spark.GuidInstance.ToString()))
                        {
                            // RemoveFromContainer also drops the GUID from SparkGuidsContained, so
                            // if the same spark is loaded again later this list no longer pulls it
                            // back in.
                            RemoveFromContainer(spark);
                        }
                    }
                }
            }
        }

        public void AddSparkToContainer(Spark spark)
        {
            if (!(spark is Symbol symbol)) return;

            // Detaches the spark from its previous container's lists; ContainedIn is left for the
            // assignment below to overwrite.
            if (spark.ContainedIn != null && spark.ContainedIn != this)
            {
                spark.ContainedIn.RemoveSparkReference(spark);
            }

            // worldPositionStays false keeps the actor's local position, rotation and scale, so
            // its layout is now relative to ContainerTransform.
            symbol.Actor.transform.SetParent(ContainerTransform, false);

            spark.ContainedIn = this;

            if (!SparkGuidsContained.Contains(spark.GuidInstance.ToString()))
            {
                SparkGuidsContained.Add(spark.GuidInstance.ToString());
            }

            if (!SparksContained.Contains(spark))
            {
                SparksContained.Add(spark);
            }

            if (symbol.Actor.layer != ContainerTransform.gameObject.layer)
            {
                symbol.Actor.layer = ContainerTransform.gameObject.layer;
            }
        }

        //Removes the Spark from this Container
        public void RemoveFromContainer(Spark removed)
        {
            RemoveSparkReference(removed);
            // ContainedIn is cleared only if it still points here, so removing a spark that
            // another container holds leaves that container's link intact.
            if (removed != null && removed.ContainedIn == this)
            {
                removed.ContainedIn = null;
            }
        }

        //Removes any Spark reference without re-parenting or nulling ContainedIn
        private void RemoveSparkReference(Spark spark)
        {
            if (spark == null) return;

            SparkGuidsContained.Remove(spark.GuidInstance.ToString());
            SparksContained.Remove(spark);
        }

        /// <summary>
        /// Actors return to SourceTransform keeping their world position, since SetParent is called
        /// without false; SparkGuidsContained and each ContainedIn are left unchanged.
        /// </summary>
        public void ClearContainer()
        {
            if (SourceTransform != null)
            {
                foreach (var spark in SparksContained)
                {
                    spark.Actor.transform.SetParent(SourceTransform);
                }
            }

            SparksContained.Clear();
        }

        public void DestroyContainer()
        {
            // Tracking stops first, so cache or GUID-list changes during the destroy loop no
            // longer reach this container's handlers.
            SuspendLoadedSparksTracking();

            // Iterates a copy, so the loop stays valid if a spark's Destroy removes entries from
            // SparksContained.
            var sparkObjects = SparksContained.ToList();
            for (int i = 0; i < sparkObjects.Count; i++)
            {
                sparkObjects[i].Destroy();
            }

            SparksContained.Clear();
        }
    }

    /// <summary>
    /// Turns its actor, or a named child, into a world-space Canvas and holds a UIContainer on the
    /// Canvas's Content child.
    /// </summary>
    [DisplayName("World Space UI Container")]
    public class WorldSpaceUIContainer : Entity, IHoldUIContainer
    {
        /// <summary>
        /// Pixels per world unit: with no parent, a 540-pixel-wide canvas is one world unit wide.
        /// </summary>
        private const float WORLD_SPACE_CANVAS_PIXELS_PER_UNIT = 540;
        public static readonly string CanvasParentMetadataKey = "CanvasParent";

        private Canvas _canvas;

        protected Elements.Common.Trait<bool> _rotateToCamera;
        protected TraitAnonymous<bool> _lockXRotationTrait;
        protected TraitAnonymous<bool> _lockYRotationTrait;
        public static readonly string RotateTowardsCameraTraitName = "Rotate towards camera?";
        private TraitVisible _isVisibleTrait;

        private RawImage _backgroundImage;

        /// <summary>
        /// True only while a chapter-load wait is pending and no background color has been set
        /// since; the wait's handler applies the colorize color only while it is true.
        /// </summary>
        private bool _isListeningForColorizeChange;

		public UIContainer Container { get; set; }

        public TraitList<string> SparkGuidsContained { get; } = UIContainer.CreateSparkGuidsContainedTrait();

        public TraitAnonymous<Vector2> CanvasResolution { get; set; }

        public TraitAnonymous<Color32> BackgroundColor { get; private set; }

        public Action<Vector2> OnCanvasSizeChanged { get; set; }

        public override string NameInstance
        {
            // Reads the container's name when one exists; the setter writes both the container and
            // the base name, so the two stay equal.
            get => Container?.Name ?? base.NameInstance;

            set
            {
                if (Container != null)
                {
                    Container.Name = value;
                }

                base.NameInstance = value;
            }
        }

        protected override void Initialize()
        {
            Transform containerParent = Actor.transform;
            if (Metadata.KeyVals.TryGetValue(CanvasParentMetadataKey, out string anchorChildName))
            {
                Transform anchorChild = Actor.transform.Find(anchorChildName);
                if (anchorChild != null)
                {
                    if (!(anchorChild is RectTransform))
                    {
                        anchorChild = anchorChild.gameObject.AddComponent<RectTransform>();
                    }

                    containerParent = anchorChild;
                }
            }

            _canvas = containerParent.gameObject.GetOrAddComponent<Canvas>();
            // A Canvas needs a RectTransform, which replaces a plain Transform: the new one is used from here on.
            containerParent = _canvas.transform;
            _canvas.renderMode = RenderMode.WorldSpace;
            containerParent.gameObject.AddComponent<GraphicRaycaster>();	//Needed for Buttons
            _backgroundImage = containerParent.gameObject.GetOrAddComponent<RawImage>();
            // The background takes no raycasts, so clicks pass through it to raycast targets in
            // the content.
            _backgroundImage.raycastTarget = false;

            //Create a container between this Symbol and rest of the contained UI to allow a StretchFit against the _contentPanel
            Transform container = containerParent.Find("Content");
            if (container == null)
            {
                container = new GameObject("Content", typeof(RectTransform)).transform;
                container.SetParent(containerParent, false);
            }

            if (!(container is RectTransform))
            {
                container = container.gameObject.AddComponent<RectTransform>();
            }

            container.gameObject.FillParentWithRect();

            // A container assigned before Initialize keeps its name, GUID list and tracking; only
            // its two transforms are pointed at the new Content and canvas.
            if (Container == null)
            {
                Container = new UIContainer(container, SparkGuidsContained);
            }
            else
            {
                Container.SourceTransform = container.parent;
                Container.ContainerTransform = container;
            }

			CanvasResolution = new TraitCanvasSize(() => Container.CanvasResolution, value =>
			{
				Container.CanvasResolution = value;
				// A zero width or height only stores the value; size, scales and
				// OnCanvasSizeChanged are skipped.
				if (value.x == 0 || value.y == 0)
				{      //Set to automatic, when playmode/chapter starts
                    return;


				}

				(_canvas.transform as RectTransform).sizeDelta = value;
				// A canvas on the actor itself has no parent of its own: the actor's parent is the
				// root that every spark's actor shares.
				var parent = _canvas.transform != Actor.transform ? _canvas.transform.parent : null;
				// With a parent, the canvas shrinks to one local unit per side and the parent is
				// stretched: for 1920x1080 the canvas scale is (1/1920, 1/1080, 1) and the
				// parent's x and y become about 3.56 and 2. Without one, the canvas scale is 1/540
				// on every axis, giving 3.56 by 2 units as well.
				if (parent != null)
				{
					_canvas.transform.localScale = new Vector3(1f / value.x, 1f / value.y, 1f);
					var parentScale = parent.localScale;
					parentScale.x = value.x / WORLD_SPACE_CANVAS_PIXELS_PER_UNIT;
					parentScale.y = value.y / WORLD_SPACE_CANVAS_PIXELS_PER_UNIT;
					parent.localScale = parentScale;
				}
				else
				{
					_canvas.transform.localScale = Vector3.one / WORLD_SPACE_CANVAS_PIXELS_PER_UNIT;
				}

				OnCanvasSizeChanged?.Invoke(value);
			}, new[] { "Canvas Resolution", "UI Size" });
            // The default resolution passes through the setter above, so the canvas is sized and
            // scaled during Initialize.
            CanvasResolution.Value = new Vector2(1920f, 1080f);

            AddTrait(typeof(IHoldUIContainer), CanvasResolution);
            AddTrait(typeof(IHoldUIContainer), SparkGuidsContained);

            _rotateToCamera = new TraitAnonymous<bool>(RotateTowardsCameraTraitName, false);
            AddTrait(typeof(WorldSpaceUIContainer), _rotateToCamera);

            _lockXRotationTrait = new TraitAnonymous<bool>("Lock X Auto-Rotate", true);
            _lockYRotationTrait = new TraitAnonymous<bool>("Lock Y Auto-Rotate", false);
            AddTrait(typeof(WorldSpaceUIContainer), _lockXRotationTrait);
            AddTrait(typeof(WorldSpaceUIContainer), _lockYRotationTrait);

            // The colorize trait is looked up only after base.Initialize, and may be absent.
            base.Initialize();

            if (_backgroundImage != null)
            {
                this.TryGetTrait<TraitColorize>(out var colorizeTrait);

                // Unsubscribes itself on its first call, so it runs once per wait.
                void OnChapterChangeDone(object sender, Chapter chapter)
                {
                    Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterChangeDone;
                    if (!_isListeningForColorizeChange) return;
                    SetBackgroundColor(colorizeTrait.Value);
                }

                // Any write clears _isListeningForColorizeChange, cancelling a pending
                // chapter-load color, and copies the value to the colorize trait only when it
                // differs, so an equal value is not written back.
                BackgroundColor = new TraitAnonymous<Color32>("Background Color", () =>
                {
                    return _backgroundImage.color;
                }, value =>
                {
                    _backgroundImage.color = value;
                    _isListeningForColorizeChange = false;
                    if (colorizeTrait != null)
                    {
                        if (!colorizeTrait.Value.Equals(value))
                        {
                            colorizeTrait.Value = value;
                        }
                    }
                });

                if (colorizeTrait != null)
                {
                    if (Singleton<AssetCache>.Instance.IsLoadingChapter)
                    {
                        // Order matters: SetBackgroundColor goes through the setter, which clears
                        // the flag, so the flag is set only after it.
                        SetBackgroundColor(Color.clear);
                        _isListeningForColorizeChange = true;
                        Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnChapterChangeDone;
                    }
                    else
                    {
                        SetBackgroundColor(colorizeTrait.Value);
                    }
                }
                else
                {
                    SetBackgroundColor(Color.clear);
                }

                AddTrait(typeof(WorldSpaceUIContainer), BackgroundColor);
            }

            // FirstOrDefault yields null when no TraitVisible was added; OpenCloseUIForEditing
            // reads this value.
            _isVisibleTrait = Traits.OfType<TraitVisible>().FirstOrDefault();

            Lifecycle.OnUpdate(RotateToCamera);
        }

        private void SetBackgroundColor(Color32 value)
        {
            BackgroundColor.Value = value;
        }

        private void RotateToCamera()
        {
            if (!Singleton<StateData>.Instance.PlayModeActive ||
                Actor == null ||
                !Actor.activeInHierarchy)
            {
                return;
            }

            if (_rotateToCamera.Value)
            {
                Vector3 dir = Camera.main.transform.position - Actor.transform.position;
                // Lock X zeroes the vertical component so the actor only turns about world Y; Lock
                // Y zeroes the sideways x component. Camera at (0,5,10), actor at the origin, Lock
                // X on: dir becomes (0,0,10) and the actor faces +Z without tilting.
                if (_lockXRotationTrait.Value)
                {
                    dir.y = 0;
                }

                if (_lockYRotationTrait.Value)
                {
                    dir.x = 0;
                }

                Actor.transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        public void OpenCloseUIForEditing(bool active)
        {
            if (Actor == null) return;

            //Toggle Actor instead of Container to not cause possible issue
            if (active)
            {
                Actor.SetActive(_isVisibleTrait.Value);
            }
            else
            {
                // When the content sits on the actor itself the actor is hidden; otherwise the
                // content transform is re-parented to SourceTransform with its local layout kept.
                if (Container.ContainerTransform == Actor.transform)
                {
                    Actor.SetActive(false);
                }
                else
                {
                    Container.ContainerTransform.SetParent(Container.SourceTransform, false);
                }
            }
        }

        public override void Destroy()
        {
            // Removing the update hook first stops RotateToCamera; DestroyContainer then destroys
            // every contained spark before the entity itself.
            Lifecycle.OnUpdateRemove(RotateToCamera);
            Container.DestroyContainer();
            base.Destroy();
        }
    }
}
