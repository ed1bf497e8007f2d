/*
 * Lets the user drag on-screen handles to move, rotate and scale the selected sparks in the map
 * editor viewport, and keeps those handles placed and filtered to match the selection. When
 * enabled, it creates or finds one shared handle group and listens for selection changes. It also
 * listens to each selected spark's transform updates, so the group re-centres whenever the
 * selection changes or moves. During a left-button drag, the active handle turns the pointer ray
 * into a transformation, and snapping may adjust it before it is applied to the stored start
 * transforms. The handles shown are the intersection of what the selected entities' traits allow
 * and what the current camera view allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ValdeDor.Builder.Modalities.Presets;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    /// <summary>
    /// A MonoBehavior that applies drag operations on TransformHandles to translate, rotate, or scale the editor's SelectedSparks
    /// </summary>
    public partial class TransformHandleGroupMover : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField] private MapEditorWindow mapEditorWindow;
        /// <summary>
        /// The viewport within this editor
        /// </summary>
        [SerializeField]
        private RawImage viewportImage;
        [SerializeField]
        private Color activeHandleColor = Color.yellow;
        [SerializeField]
        private TransformHandleGroup transformHandleGroupPrefab;

        /// <summary>
        /// Shared handle group: either found already in the scene or instantiated from the prefab;
        /// it may be null until OnEnable has run.
        /// </summary>
        private TransformHandleGroup transformHandleGroup;
        /// <summary>
        /// Cached once during setup; it includes inactive children so that hidden handles can be
        /// shown again later.
        /// </summary>
        private ITransformHandle[] transformHandles;

        /// <summary>
        /// Handle currently being dragged; OnDrag does nothing while this is null, and
        /// EndActiveHandleVisuals clears it.
        /// </summary>
        private ITransformHandle activeHandle;
        /// <summary>
        /// Renderer colour to put back on the active handle when its drag ends or the component is
        /// disabled.
        /// </summary>
        private Color priorHandleColor;

        private readonly RaycastHit[] raycastHitsBuffer = new RaycastHit[32];
        /// <summary>
        /// Per-spark transformations that TransformHandleUtility uses both to apply each drag step
        /// and to record the final result when the drag ends.
        /// </summary>
        private readonly Dictionary<Spark, Transformation> transformationStarts = new Dictionary<Spark, Transformation>();
        /// <summary>
        /// Reused list for the renderer lookup in TryGetRenderer, so that the search doesn't
        /// allocate a new list on every call.
        /// </summary>
        private readonly List<Renderer> temp = new List<Renderer>();
        private Camera _camera;
        /// <summary>
        /// Reference point for translation snapping; while it is null, drags translate without
        /// snapping.
        /// </summary>
        private Vector3? _translationSnapReferenceStart;

        #region Setup/Teardown

        private void OnEnable()
        {
            // The handle group outlives disable and enable cycles, so it is set up only the first
            // time.
            if (!transformHandleGroup) SetupTransformHandleGroup();
            Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged += UpdateTransformHandleGroupVisibility;
            Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged += UpdateFollowSparks;
            UpdateTransformHandleGroupVisibility();
            // Subscribes to sparks that were already selected before enabling, because the
            // CollectionChanged handlers only see later changes.
            TrackAllSelected();
        }

        private void OnDisable()
        {
            Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged -= UpdateTransformHandleGroupVisibility;
            Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged -= UpdateFollowSparks;
            // Closes any drag that is still in progress, so the handle colour and dragging state
            // don't stay stuck while disabled.
            EndActiveHandleVisuals();
            if (transformHandleGroup)
            {
                transformHandleGroup.gameObject.SetActive(false);
            }
            UntrackAllSelected();
        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Turns off the drag threshold so that a drag begins on the first pointer movement instead
        /// of after a few pixels.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (activeHandle == null) return;

            var eventCameraRay = ScreenPointToRay(eventData.position);

            // Snap angle is refreshed on every drag step, so turning snapping on or off mid-drag
            // takes effect at once; 0 means no angle snapping.
            if (activeHandle is RotationAxisHandle rotationHandle)
            {
                rotationHandle.SnapAngle = mapEditorWindow.IsSnapActive ? mapEditorWindow.SnapAngleDegrees : 0f;
            }

            var transformation = activeHandle.PerformTransformation(eventCameraRay);
            // Translation snapping applies only when snapping is enabled, a reference start exists
            // and the handle has at least one translation bit.
            if (mapEditorWindow.IsSnapActive
                && _translationSnapReferenceStart.HasValue
                && (activeHandle.Handles & TransformHandles.Translation) != 0)
            {
                transformation.translation = mapEditorWindow.SnapWorldTranslation(
                    _translationSnapReferenceStart.Value,
                    transformation.translation,
                    activeHandle.Handles);
            }
            // The transformation is applied against the stored start transforms, so each drag step
            // replaces the previous one instead of adding to it.
            TransformHandleUtility.ApplyTransformation(transformationStarts, transformation);
            UpdateTransformHandleGroupPosition();

            if (transformHandleGroup != null)
            {
                transformHandleGroup.IsDragging = true;
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Commits the finished drag from the stored start transforms before the active handle
            // and snap state are cleared.
            TransformHandleUtility.RecordTransformation(transformationStarts);
            EndActiveHandleVisuals();
        }

        private void EndActiveHandleVisuals()
        {
            // A null activeHandle fails both type checks, so calling this when no drag is active
            // only resets the fields.
            if (activeHandle is RotationAxisHandle rotationHandle)
            {
                rotationHandle.EndVisualFeedback();
            }

            if (TryGetRenderer(activeHandle, out var renderer))
            {
                renderer.material.color = priorHandleColor;
            }
            activeHandle = null;
            _translationSnapReferenceStart = null;

            if (transformHandleGroup != null)
            {
                transformHandleGroup.IsDragging = false;
            }
        }

        #endregion
        #region Utility

        public Ray ScreenPointToRay(Vector2 screenPoint)
        {
            // Passing a null camera treats the viewport image as being on a screen-space overlay
            // canvas when converting the screen point into its local space.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewportImage.rectTransform, screenPoint, null, out Vector2 localPoint);
            // Maps the local point to 0..1 across the rect, clamped at the edges; for example, a
            // rect with xMin -200 and width 400 turns local x 100 into (100+200)/400 = 0.75.
            Vector2 normalizedPoint = Rect.PointToNormalized(viewportImage.rectTransform.rect, localPoint);
            // A normalized viewport point is what the editor camera needs to cast a ray from its
            // own view rather than from the whole screen.
            return mapEditorWindow.Camera.ViewportPointToRay(normalizedPoint);
        }

        #endregion
        #region Transform handle management

        /// <summary>
        /// Sets up the TransformHandleGroup not already instantiated from a prefab in the scene hierarchy
        /// </summary>
        private void SetupTransformHandleGroup()
        {
            // Reuses any handle group already in the scene, so more than one mover shares a single
            // group.
            transformHandleGroup = FindAnyObjectByType<TransformHandleGroup>();
            if (!transformHandleGroup)
            {
                transformHandleGroup = Instantiate(transformHandleGroupPrefab);
                // A new instance takes this object's layer, so it renders and raycasts on the same
                // layer as the editor.
                transformHandleGroup.gameObject.SetLayerRecursively(gameObject.layer);
            }
            // A camera passed in earlier through SetCamera is applied here, in case it arrived
            // before the group existed.
            if (_camera != null)
            {
                transformHandleGroup.SetCamera(_camera);
            }

            if (!SelectedSparks().Any())
            {
                transformHandleGroup.gameObject.SetActive(false);
            }

            transformHandles = transformHandleGroup.GetComponentsInChildren<ITransformHandle>(true);
        }

        private void UpdateFollowSparks(object sender, NotifyCollectionChangedEventArgs eventArgs)
        {
            // Adds subscribe and removals unsubscribe; a replace does both. Move and any other
            // action are ignored.
            switch (eventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newSpark in eventArgs.NewItems)
                    {
                        if (newSpark is ITransformUpdate tu)
                        {
                            tu.OnTransformUpdated += UpdateTransform;
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var newSpark in eventArgs.OldItems)
                    {
                        if (newSpark is ITransformUpdate tu)
                        {
                            tu.OnTransformUpdated -= UpdateTransform;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (var newSpark in eventArgs.OldItems)
                    {
                        if (newSpark is ITransformUpdate tu)
                        {
                            tu.OnTransformUpdated -= UpdateTransform;
                        }
                    }
                    foreach (var newSpark in eventArgs.NewItems)
                    {
                        if (newSpark is ITransformUpdate tu)
                        {
                            tu.OnTransformUpdated += UpdateTransform;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset carries no item lists, so the sparks selected now are subscribed
                    // again instead.
                    TrackAllSelected();
                    break;
                default:
                    return;
            }
        }

        private void TrackAllSelected()
        {
            foreach (var selectedSpark in Singleton<StateManager>.Instance.Assets.SelectedSparks)
            {
                if (selectedSpark is ITransformUpdate tu)
                {
                    // Removing the handler before adding it keeps each spark at one subscription,
                    // even though OnEnable and reset both call this.
                    tu.OnTransformUpdated -= UpdateTransform;
                    tu.OnTransformUpdated += UpdateTransform;
                }
            }
        }

        private void UntrackAllSelected()
        {
            foreach (var selectedSpark in Singleton<StateManager>.Instance.Assets.SelectedSparks)
            {
                if (selectedSpark is ITransformUpdate tu)
                {
                    tu.OnTransformUpdated -= UpdateTransform;
                }
            }
        }

        /// <summary>
        /// The spark argument is ignored: any tracked spark moving re-centres the group on the
        /// whole selection.
        /// </summary>
        private void UpdateTransform(Spark spark)
        {
            UpdateTransformHandleGroupPosition();
        }

        private void UpdateTransformHandleGroupVisibility(object sender, NotifyCollectionChangedEventArgs e)
            => UpdateTransformHandleGroupVisibility();
        public void UpdateTransformHandleGroupVisibility()
        {
            if (transformHandleGroup != null && transformHandleGroup.gameObject != null)
            {
                var traitHandles = GetHandleVisibilityFromTraits();
                var cameraHandles = GetHandleVisibilityFromCamera(mapEditorWindow.CameraSelector.CurrentMode);
                // The two masks are combined with AND. For example, an entity with only
                // TraitPosition (TranslationX, TranslationZ, PlaneXZ) under NorthToSouth (X, Y,
                // PlaneXY, RotationZ) leaves only TranslationX.
                SetHandleVisibilityAndPosition(traitHandles & cameraHandles);
            }
        }
        
        private void SetHandleVisibilityAndPosition(TransformHandles handles)
        {
            // The group is shown only when at least one selected non-symbol spark is an Entity.
            transformHandleGroup.gameObject.SetActive(SelectedSparks().Any(s => s is Entity));
            foreach (var transformHandle in transformHandles)
            {
                // Handles that aren't components, or have no TransformHandleContainer above them,
                // are left as they are.
                if (transformHandle is not Component component)
                    continue;
                var container = component.GetComponentInParent<TransformHandleContainer>(true);
                if (container)
                {
                    // A container is shown if any bit of its handle's mask is among the allowed
                    // handles.
                    var shouldBeVisible = (transformHandle.Handles & handles) > 0;
                    container.gameObject.SetActive(shouldBeVisible);
                }
            }
            
            UpdateTransformHandleGroupPosition();
        }

        private void UpdateTransformHandleGroupPosition()
        {
            // If the selection yields no renderer bounds, the group keeps its last position.
            if (!TransformHandleUtility.TryGetRendererBounds(SelectedSparks(), out var rendererBounds)) return;
            transformHandleGroup.transform.position = rendererBounds.center;
        }

        /// <summary>
        /// Lazy filter over the state manager's selection that leaves out Symbol sparks; each call
        /// reads the current selection again.
        /// </summary>
        private IEnumerable<Spark> SelectedSparks()
        {
            foreach (var spark in Singleton<StateManager>.Instance.Assets.SelectedSparks)
            {
                if (spark is Symbol) continue; // symbols' handles are deprecated
                yield return spark;
            }
        }

        private bool TryGetRenderer(ITransformHandle handle, out Renderer rend)
        {
            rend = null;
            if (handle is not Component handleComponent) return false;
            // Tries the handle's own renderer first, then falls back to the first renderer found
            // under the handle's parent, which includes the parent itself.
            if (handleComponent.TryGetComponent(out rend)) return true;
            
            if (handleComponent.transform.parent)
            {
                temp.Clear();
                handleComponent.transform.parent.GetComponentsInChildren(temp);

                if (temp.Count > 0)
                {
                    rend = temp[0];
                }
            }
            // Unity's implicit bool conversion makes this true only when a renderer was found and
            // has not been destroyed.
            return rend;
        }
        
        public void SetCamera(Camera cam)
        {
            // The camera is stored so that a group created later by SetupTransformHandleGroup also
            // receives it.
            _camera = cam;
            if (transformHandleGroup != null) 
                transformHandleGroup.SetCamera(cam);
        }

        public TransformHandles GetHandleVisibilityFromCamera(MapEditorCameraMode newCameraValue)
        {
            TransformHandles newHandles = TransformHandles.None;
            // Without a handle group, this returns None, whatever the camera mode.
            if (transformHandleGroup != null && transformHandleGroup.gameObject != null)
            {
                switch (newCameraValue)
                {
                    // Axis-aligned views allow only translation within the view plane and rotation
                    // about the view axis; for example, top-down and bottom-up allow X, Z, the XZ
                    // plane and RotationY.
                    case MapEditorCameraMode.TopDown:
                    case MapEditorCameraMode.BottomUp:
                        newHandles = TransformHandles.TranslationX | TransformHandles.TranslationZ | 
                                     TransformHandles.TranslationPlaneXZ | TransformHandles.RotationY;
                        break;
                    case MapEditorCameraMode.NorthToSouth:
                    case MapEditorCameraMode.SouthToNorth:
                        newHandles = TransformHandles.TranslationX | TransformHandles.TranslationY | 
                                     TransformHandles.TranslationPlaneXY | TransformHandles.RotationZ;
                        break;
                    case MapEditorCameraMode.EastToWest:
                    case MapEditorCameraMode.WestToEast:
                        newHandles = TransformHandles.TranslationY | TransformHandles.TranslationZ | 
                                     TransformHandles.TranslationPlaneYZ | TransformHandles.RotationX;
                        break;
                    // The free camera allows every translation, rotation and scale handle.
                    case MapEditorCameraMode.FlyCam:
                        newHandles = TransformHandles.TranslationX | TransformHandles.TranslationY | TransformHandles.TranslationZ |
                                     TransformHandles.TranslationPlaneYZ | TransformHandles.TranslationPlaneXZ | 
                                     TransformHandles.TranslationPlaneXY | TransformHandles.TranslationPlaneCamera |
                                     TransformHandles.RotationX | TransformHandles.RotationY | TransformHandles.RotationZ | 
                                     TransformHandles.RotationAxisCamera | TransformHandles.RotationFree | 
                                     TransformHandles.ScaleX | TransformHandles.ScaleY | TransformHandles.ScaleZ | TransformHandles.ScaleUniform;
                        break;
                    default:
                        // An unknown camera mode throws an exception instead of silently hiding
                        // every handle.
                        throw new ArgumentOutOfRangeException(nameof(newCameraValue), newCameraValue, null);
                }
            }
            return newHandles;
        }
        
        private TransformHandles GetHandleVisibilityFromTraits()
        {
            // Starts as None, so an empty selection, or one without entities or visible traits,
            // hides every handle container.
            TransformHandles newHandles = TransformHandles.None;
            foreach (var spark in SelectedSparks())
            {
                // Only entities contribute, matching the group's own visibility rule; the trait
                // checks below don't depend on one another, and their bits are ORed together.
                if (spark is not Entity) continue;
                foreach (var trait in spark.Traits)
                {
                    if (!trait.IsVisible) continue;
                    if (trait is TraitRotation1D)
                    {
                        newHandles |= TransformHandles.RotationY;
                        continue;
                    }
                    if (trait is TraitRotation3D)
                    {
                        newHandles |= TransformHandles.Rotation;
                        continue;
                    }
                    if (trait is TraitPosition)
                    {
                        newHandles |= TransformHandles.TranslationX
                                     | TransformHandles.TranslationZ
                                     | TransformHandles.TranslationPlaneXZ;
                        continue;
                    }
                    if (trait is TraitAltitude)
                    {
                        newHandles |= TransformHandles.TranslationY
                                      | TransformHandles.TranslationPlaneYZ
                                      | TransformHandles.TranslationPlaneXY;
                        continue;
                    }

                    if (trait is TraitScale1D)
                    {
                        newHandles |= TransformHandles.ScaleUniform;
                        continue;
                    }

                    if (trait is TraitScale2D scale2D)
                    {
                        // A fixed-ratio 2D scale shows only the uniform scale handle; otherwise it
                        // shows separate X and Z scale handles.
                        newHandles |= scale2D.shouldMaintainFixedRatio
                            ? TransformHandles.ScaleUniform
                            : TransformHandles.ScaleX | TransformHandles.ScaleZ;
                        continue;
                    }

                    if (trait is TraitScale3D scale3D)
                    {
                        newHandles |= scale3D.shouldMaintainFixedRatio
                            ? TransformHandles.ScaleUniform
                            : TransformHandles.Scale;
                    }
                }
            }

            return newHandles;
        }

        #endregion
    }
}
