/*
 * Drives the actor preview of a Spark creation dialog. It relays model changes from the model
 * viewer to the window, lets the user pick a collider type, center and size, and writes those
 * choices into the Spark metadata on build. Model, type and visibility changes schedule a
 * coroutine that waits a frame, destroys previously generated colliders, then fits or manually
 * places a new collider through ColliderUtility and refreshes the preview snapshot. For the None
 * type with the collider shown, preview mesh colliders are added and the largest eligible trigger
 * collider is highlighted, then reselected when ColliderUtility reports refreshed visuals. The
 * current actor, current collider, generated colliders and two coroutine handles are shared by all
 * these paths, and starting a recalculation first stops any running one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Controls;
using ValdeDor.SparkCreationUtility.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Sections
{
    public class ActorViewerSection : SparkCreationUtilitySection
    {
        /// <summary>
        /// Returned by OnSparkBuild in single mode when an Entity or Symbol build has no loaded
        /// actor.
        /// </summary>
        protected internal const string NoActorModelWasProvidedErrorMessage = "No actor model was provided.";
        /// <summary>
        /// Batch builds fall back to this type when no batch dropdown is assigned.
        /// </summary>
        private const ColliderUtility.ColliderTypes DEFAULT_COLLIDER_TYPE = ColliderUtility.ColliderTypes.Box;

        [SerializeField]
        protected internal ModelViewerControl modelViewerControl;

        [Header("Batch Mode Settings")]

        #region Batch Mode

        [SerializeField]
        private GameObject batchModeContainerGO;

        [SerializeField]
        private TMP_Dropdown batchDropdownColliderType;

        [SerializeField]
        private BatchFileContainerControl batchModeFileControl;
        #endregion

        [Header("Actor Collider Types")]

        #region Single Actor Mode

        [SerializeField]
        private TMP_Dropdown dropdownColliderType;

        [SerializeField]
        private Toggle toggleShowCollider;

        [SerializeField]
        private Vector3InputFields colliderCenterUI;
        [SerializeField]
        private Vector3InputFields colliderSizeUI;
        [SerializeField]
        private Material colliderVisualMaterial;

        /// <summary>
        /// Last applied collider center, written to metadata on single builds; reset to zero by
        /// ResetColliderSettings.
        /// </summary>
        [SerializeField]
        private Vector3 colliderCenter = Vector3.zero;
        /// <summary>
        /// Last applied collider size, written to metadata on single builds; reset to one by
        /// ResetColliderSettings.
        /// </summary>
        [SerializeField]
        private Vector3 colliderSize = Vector3.one;

        #endregion

        /// <summary>
        /// Actor currently shown, set on each model change; coroutines compare against it after
        /// waiting to detect that the model was swapped meanwhile.
        /// </summary>
        private GameObject _currentActor;
        /// <summary>
        /// Collider whose visual is shown and whose values feed the UI; for the None type it is the
        /// selected mesh collider, or null.
        /// </summary>
        private Collider _currentCollider;
        /// <summary>
        /// Primitive collider produced by the last fit or manual edit; on a switch to None it is
        /// destroyed if it sits on the model's own GameObject.
        /// </summary>
        private Collider _generatedPrimitiveCollider;
        /// <summary>
        /// Mesh colliders added only for the None preview, so they can be destroyed before the next
        /// recalculation.
        /// </summary>
        private readonly List<Collider> _generatedMeshColliders = new List<Collider>();
        /// <summary>
        /// Buffer reused by every largest-collider search to avoid allocating a new list each time.
        /// </summary>
        private readonly List<Collider> _colliderScratch = new List<Collider>();

        /// <summary>
        /// Dropdown indices are cast straight to this enum, so the dropdown position and the enum
        /// value are treated as the same number.
        /// </summary>
        private ColliderUtility.ColliderTypes _colliderType = ColliderUtility.ColliderTypes.Box;
        private bool _currentShowCollider;
        /// <summary>
        /// Non-null while a recalculation is pending; ShowColliderVisual defers to the coroutine in
        /// that case.
        /// </summary>
        private Coroutine _recalculateColliderCoroutine;
        /// <summary>
        /// Non-null while a mesh selection refresh is queued, which keeps repeated visual refresh
        /// events from queuing more than one.
        /// </summary>
        private Coroutine _meshSelectionRefreshCoroutine;

        internal int ColliderTypeIndex => (int)_colliderType;
        internal string ColliderTypeName => _colliderType.ToString();

        /// <summary>
        /// Snapshot used by OnSparkBuild; it reflects the last applied values, not anything typed
        /// but not yet committed.
        /// </summary>
        public (int type, string typeName, Vector3 center, Vector3 size) GetColliderSettings()
        {
            return (ColliderTypeIndex, ColliderTypeName, colliderCenter, colliderSize);
        }

        /// <summary>
        /// The window relay is subscribed once for the component's lifetime and removed in
        /// OnDestroy, unlike the UI listeners, which follow enable and disable.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            modelViewerControl.OnLoadedModelChanged += OnLoadedModelChanged;
            InitializeColliderSettings();
        }

        /// <summary>
        /// OnDisable clears the preview, so if the collider was shown it is rebuilt here from the
        /// stored center and size rather than refitted.
        /// </summary>
        private void OnEnable()
        {
            modelViewerControl.OnLoadedModelChanged += ModelChangeRecalculateCollider;
            dropdownColliderType.onValueChanged.AddListener(OnColliderTypeChanged);
            colliderCenterUI.OnValueChanged += OnColliderCenterChanged;
            colliderSizeUI.OnValueChanged += OnColliderSizeChanged;
            toggleShowCollider.onValueChanged.AddListener(OnShowColliderToggleChanged);
            ColliderUtility.ColliderVisualsRefreshed += OnColliderVisualsRefreshed;
            if (_currentActor != null && _currentShowCollider)
            {
                StartRecalculateColliderCoroutine(_currentActor, _colliderType, true, false);
            }
        }

        /// <summary>
        /// Stopping both coroutines and destroying generated colliders leaves no preview objects
        /// behind while the section is hidden.
        /// </summary>
        private void OnDisable()
        {
            modelViewerControl.OnLoadedModelChanged -= ModelChangeRecalculateCollider;
            dropdownColliderType.onValueChanged.RemoveListener(OnColliderTypeChanged);
            colliderCenterUI.OnValueChanged -= OnColliderCenterChanged;
            colliderSizeUI.OnValueChanged -= OnColliderSizeChanged;
            toggleShowCollider.onValueChanged.RemoveListener(OnShowColliderToggleChanged);
            ColliderUtility.ColliderVisualsRefreshed -= OnColliderVisualsRefreshed;
            StopRecalculateColliderCoroutine();
            ClearColliderPreview();
        }

        /// <summary>
        /// Only the Awake subscription remains at this point; the OnEnable ones were removed in
        /// OnDisable.
        /// </summary>
        void OnDestroy()
        {
            if (modelViewerControl != null && _window != null)
            {
                modelViewerControl.OnLoadedModelChanged -= OnLoadedModelChanged;
            }
        }

        /// <summary>
        /// Passes the new model to the window's OnActorChanged; nothing happens when no handler is
        /// attached.
        /// </summary>
        private void OnLoadedModelChanged(GameObject model)
        {
            _window.OnActorChanged?.Invoke(model);
        }

        #region Single Actor Mode

        /// <summary>
        /// Both dropdowns get the same enum-name options and start at Box without firing listeners,
        /// and the vector fields show the stored defaults.
        /// </summary>
        private void InitializeColliderSettings()
        {
            List<string> colliderTypes = System.Enum.GetNames(typeof(ColliderUtility.ColliderTypes)).ToList();
            if (dropdownColliderType != null)
            {
                dropdownColliderType.ClearOptions();
                dropdownColliderType.AddOptions(colliderTypes);
                dropdownColliderType.SetValueWithoutNotify((int)ColliderUtility.ColliderTypes.Box);
            }

            if (batchDropdownColliderType != null)
            {
                batchDropdownColliderType.ClearOptions();
                batchDropdownColliderType.AddOptions(colliderTypes);
                batchDropdownColliderType.SetValueWithoutNotify((int)ColliderUtility.ColliderTypes.Box);
            }

            colliderCenterUI.SetValues(colliderCenter, false);
            colliderSizeUI.SetValues(colliderSize, false);

            // SetValueWithoutNotify skipped the handler, so it is called directly to apply the
            // initial type.
            OnColliderTypeChanged(dropdownColliderType.value);
        }

        /// <summary>
        /// Restores defaults: pending work is stopped, visuals and generated colliders are removed,
        /// and fields and UI are reset without notifying the dropdowns or vector fields.
        /// </summary>
        public void ResetColliderSettings()
        {
            StopRecalculateColliderCoroutine();
            ClearColliderPreview();
            _currentShowCollider = false;
            _currentCollider = null;
            _colliderType = ColliderUtility.ColliderTypes.Box;
            colliderCenter = Vector3.zero;
            colliderSize = Vector3.one;

            if (toggleShowCollider != null)
            {
                toggleShowCollider.isOn = false;
            }

            if (dropdownColliderType != null)
            {
                dropdownColliderType.SetValueWithoutNotify((int)ColliderUtility.ColliderTypes.Box);
            }

            if (batchDropdownColliderType != null)
            {
                batchDropdownColliderType.SetValueWithoutNotify((int)ColliderUtility.ColliderTypes.Box);
            }

            if (colliderCenterUI != null)
            {
                colliderCenterUI.SetValues(colliderCenter, false);
            }

            if (colliderSizeUI != null)
            {
                colliderSizeUI.SetValues(colliderSize, false);
            }

            // With an actor loaded, a Box collider is fitted to it immediately, outside the
            // coroutine, and becomes the tracked primitive.
            if (_currentActor != null)
            {
                _currentCollider = ColliderUtility.RecalculateModelCollider(_currentActor, _colliderType);
                _generatedPrimitiveCollider = _currentCollider;
            }

            // Passing true copies the fitted center and size into the fields and input UI.
            UpdateColliderSettingsUI(_colliderType, _currentCollider, true);
        }

        private void OnShowColliderToggleChanged(bool value)
        {
            _currentShowCollider = value;
            ShowColliderVisual(value);
        }

        /// <summary>
        /// A type change keeps the user's center and size (fitToModel false) instead of refitting
        /// to the model, and shows the result if the toggle is on.
        /// </summary>
        private void OnColliderTypeChanged(int value)
        {
            ColliderUtility.ColliderTypes newColliderType = (ColliderUtility.ColliderTypes)value;
            _colliderType = newColliderType;

            StartRecalculateColliderCoroutine(_currentActor, newColliderType, _currentShowCollider, false);
        }

        /// <summary>
        /// The row holding the show toggle stays visible, while the center and size rows are hidden
        /// for None, which has no primitive to edit.
        /// </summary>
        private void UpdateColliderSettingsUI(ColliderUtility.ColliderTypes type, Collider col, bool applyColliderValues)
        {
            bool showSettings = type != ColliderUtility.ColliderTypes.None;
            toggleShowCollider.transform.parent.parent.gameObject.SetActive(true);
            colliderCenterUI.transform.parent.gameObject.SetActive(showSettings);
            colliderSizeUI.transform.parent.gameObject.SetActive(showSettings);

            // Only when asked does the collider's own center and size overwrite the stored values;
            // otherwise the user's numbers stay.
            if (col != null && applyColliderValues)
            {
                colliderCenter = ColliderUtility.GetColliderCenter(col);
                colliderSize = ColliderUtility.GetColliderSize(col);

                colliderCenterUI.SetValues(colliderCenter, false);
                colliderSizeUI.SetValues(colliderSize, false);
            }
        }

        /// <summary>
        /// Each edit rebuilds the collider at once from the new center and the stored size, adding
        /// the visual material only while the collider is shown.
        /// </summary>
        private void OnColliderCenterChanged(Vector3 vector)
        {
            colliderCenter = vector;

            Collider newCol = _currentShowCollider ?
                ColliderUtility.RecalculateColliderManual(_currentActor,
                    _colliderType,
                    vector,
                    colliderSize,
                    colliderVisualMaterial) :
                ColliderUtility.RecalculateColliderManual(_currentActor, _colliderType, vector, colliderSize);
            _currentCollider = newCol;
            _generatedPrimitiveCollider = newCol;
        }

        /// <summary>
        /// Same as a center edit, but the new size is paired with the stored center.
        /// </summary>
        private void OnColliderSizeChanged(Vector3 vector)
        {
            colliderSize = vector;

            Collider newCol = _currentShowCollider ?
                ColliderUtility.RecalculateColliderManual(_currentActor,
                    _colliderType,
                    colliderCenter,
                    vector,
                    colliderVisualMaterial) :
                ColliderUtility.RecalculateColliderManual(_currentActor, _colliderType, colliderCenter, vector);
            _currentCollider = newCol;
            _generatedPrimitiveCollider = newCol;
        }

        /// <summary>
        /// On a new model, type and visibility are read back from the controls (Box if no dropdown
        /// is assigned) and the collider is fitted to the model.
        /// </summary>
        private void ModelChangeRecalculateCollider(GameObject model)
        {
            _currentActor = model;
            _colliderType = (ColliderUtility.ColliderTypes)(dropdownColliderType != null ? dropdownColliderType.value : (int)ColliderUtility.ColliderTypes.Box);
            _currentShowCollider = toggleShowCollider != null && toggleShowCollider.isOn;
            StartRecalculateColliderCoroutine(model, _colliderType, _currentShowCollider, true);
        }

        /// <summary>
        ///  Draws a visual representaion of the collider
        /// </summary>
        /// <param name="value"></param>
        private void ShowColliderVisual(bool value)
        {
            // A pending recalculation reads _currentShowCollider after its waits, so only hiding
            // needs to happen now: the mesh refresh stops and the visual is removed.
            if (_recalculateColliderCoroutine != null)
            {
                if (!value)
                {
                    StopMeshSelectionRefresh();
                    ClearColliderVisual();
                }

                return;
            }

            if (value)
            {
                // None has no primitive, so showing it means building the mesh collider preview in
                // the coroutine.
                if (_colliderType == ColliderUtility.ColliderTypes.None)
                {
                    StartRecalculateColliderCoroutine(_currentActor, _colliderType, true, false);
                    return;
                }

                if (_currentCollider != null)
                {
                    ColliderUtility.AddColliderVisual(_currentCollider, colliderVisualMaterial);
                }
                else
                {
                    // No collider exists yet, so one is rebuilt from the stored values with its
                    // visual.
                    StartRecalculateColliderCoroutine(_currentActor, _colliderType, true, false);
                }
            }
            else
            {
                // Hiding None removes the highlight, and rerunning the coroutine with showCollider
                // false destroys the generated mesh colliders.
                if (_colliderType == ColliderUtility.ColliderTypes.None)
                {
                    ClearColliderVisual();
                    StartRecalculateColliderCoroutine(_currentActor, _colliderType, false, false);
                    return;
                }

                if (_currentCollider != null)
                {
                    ColliderUtility.RemoveColliderVisual(_currentCollider);
                }
            }
        }

        /// <summary>
        /// Both coroutines stop before the new one starts, so only one recalculation runs and the
        /// latest request wins.
        /// </summary>
        private void StartRecalculateColliderCoroutine(GameObject model,
            ColliderUtility.ColliderTypes type,
            bool showCollider,
            bool fitToModel)
        {
            StopMeshSelectionRefresh();
            StopRecalculateColliderCoroutine();
            _recalculateColliderCoroutine = StartCoroutine(RecalculateColliderAfterModelLoad(model, type, showCollider, fitToModel));
        }

        private void StopRecalculateColliderCoroutine()
        {
            StopMeshSelectionRefresh();
            if (_recalculateColliderCoroutine == null)
            {
                return;
            }

            StopCoroutine(_recalculateColliderCoroutine);
            _recalculateColliderCoroutine = null;
        }

        private IEnumerator RecalculateColliderAfterModelLoad(GameObject model,
            ColliderUtility.ColliderTypes type,
            bool showCollider,
            bool fitToModel)
        {
            // One frame passes before the model is examined; if it was replaced or destroyed
            // meanwhile, the request is dropped.
            yield return null;
            if (model == null || _currentActor != model)
            {
                _recalculateColliderCoroutine = null;
                yield break;
            }

            // Example: switching Box to None on a model whose Box sits on its own GameObject
            // selects that Box for destruction and clears the field so it is not destroyed twice.
            Collider reusablePrimitiveCollider = type == ColliderUtility.ColliderTypes.None && _generatedPrimitiveCollider != null && _generatedPrimitiveCollider.gameObject == model ? _generatedPrimitiveCollider : null;
            if (type == ColliderUtility.ColliderTypes.None)
            {
                _generatedPrimitiveCollider = null;
            }
            ClearColliderVisual();
            bool removedGeneratedCollider = ClearGeneratedMeshColliders();
            if (reusablePrimitiveCollider != null)
            {
                // Object.Destroy only takes effect at the end of the frame, so the collider is
                // disabled first to drop it at once.
                reusablePrimitiveCollider.enabled = false;
                Object.Destroy(reusablePrimitiveCollider);
                removedGeneratedCollider = true;
            }

            // The extra frame is spent only when something was destroyed; otherwise evaluation
            // continues in the same frame.
            if (removedGeneratedCollider)
            {
                yield return null; // Let Unity process destroyed generated colliders before evaluating the model.
                if (_currentActor != model)
                {
                    _recalculateColliderCoroutine = null;
                    yield break;
                }
            }

            // Visibility is reread because the toggle may have changed during the waits.
            showCollider = _currentShowCollider;
            Collider newCollider;
            if (type == ColliderUtility.ColliderTypes.None)
            {
                newCollider = null;
                if (showCollider)
                {
                    yield return null; // Let Unity process newly attached mesh colliders before selecting the largest one.
                    if (_currentActor != model)
                    {
                        _recalculateColliderCoroutine = null;
                        yield break;
                    }

                    // Checked again after the extra frame; if the user hid the collider meanwhile,
                    // the run ends with no selection and a fresh snapshot.
                    showCollider = _currentShowCollider;
                    if (!showCollider)
                    {
                        UpdateColliderSettingsUI(type, null, fitToModel);
                        _currentCollider = null;
                        modelViewerControl.RefreshThreeDimensionalPreviewSnapshot(model);
                        _recalculateColliderCoroutine = null;
                        yield break;
                    }

                    // The added mesh colliders are tracked so the next run destroys them, and the
                    // largest eligible trigger collider on the model is highlighted.
                    _generatedMeshColliders.AddRange(ColliderUtility.AddMeshColliderForPreview(model));
                    newCollider = ColliderUtility.FindLargestEligibleTriggerCollider(model, _colliderScratch);
                    if (newCollider != null)
                    {
                        ColliderUtility.AddColliderVisual(newCollider, colliderVisualMaterial);
                    }
                }
            }
            else
            {
                // Model changes fit the collider to the model, while other requests use the stored
                // center and size; either way the visual material is passed only when shown.
                newCollider = fitToModel ?
                    (showCollider ?
                        ColliderUtility.RecalculateModelCollider(model, type, colliderVisualMaterial) :
                        ColliderUtility.RecalculateModelCollider(model, type)) :
                    (showCollider ?
                        ColliderUtility.RecalculateColliderManual(model,
                            type,
                            colliderCenter,
                            colliderSize,
                            colliderVisualMaterial) :
                        ColliderUtility.RecalculateColliderManual(model, type, colliderCenter, colliderSize));
            }

            // For model changes the fitted center and size are copied into the fields and UI;
            // other requests leave them untouched.
            UpdateColliderSettingsUI(type, newCollider, fitToModel);

            _colliderType = type;
            _currentCollider = newCollider;

            // For None the field stays null (cleared above), so a selected mesh collider is never
            // treated as the primitive to destroy later.
            if (type != ColliderUtility.ColliderTypes.None)
            {
                _generatedPrimitiveCollider = newCollider;
            }

            // The snapshot is refreshed after the collider changes, and clearing the handle lets
            // ShowColliderVisual act directly again.
            modelViewerControl.RefreshThreeDimensionalPreviewSnapshot(model);
            _recalculateColliderCoroutine = null;
        }

        private void ClearColliderPreview()
        {
            ClearColliderVisual();
            ClearGeneratedMeshColliders();
        }

        /// <summary>
        /// Removes only the visual; the collider component itself remains on the model.
        /// </summary>
        private void ClearColliderVisual()
        {
            if (_currentCollider != null)
            {
                ColliderUtility.RemoveColliderVisual(_currentCollider);
            }

            _currentCollider = null;
        }

        /// <summary>
        /// Reports whether the list held entries, even ones already destroyed, so the caller waits
        /// a frame after any cleanup.
        /// </summary>
        private bool ClearGeneratedMeshColliders()
        {
            bool hadGeneratedColliders = _generatedMeshColliders.Count > 0;

            foreach (Collider collider in _generatedMeshColliders)
            {
                if (collider == null)
                {
                    continue;
                }

                ColliderUtility.RemoveColliderVisual(collider);
                collider.enabled = false;
                Object.Destroy(collider);
            }

            _generatedMeshColliders.Clear();
            return hadGeneratedColliders;
        }

        /// <summary>
        /// Reacts only when the refreshed object is the current actor or one of its ancestors, and
        /// only while None is shown with its collider visible.
        /// </summary>
        private void OnColliderVisualsRefreshed(GameObject model)
        {
            if (model == null || _currentActor == null || (model != _currentActor && !_currentActor.transform.IsChildOf(model.transform)))
            {
                return;
            }

            if (!_currentShowCollider || _colliderType != ColliderUtility.ColliderTypes.None)
            {
                return;
            }

            if (_meshSelectionRefreshCoroutine == null)
            {
                _meshSelectionRefreshCoroutine = StartCoroutine(RefreshMeshColliderSelectionNextFrame(_currentActor));
            }
        }

        /// <summary>
        /// Waits for a fixed update and one more frame, then drops the handle so later events can
        /// queue again, and rechecks that the same None preview is still showing.
        /// </summary>
        private IEnumerator RefreshMeshColliderSelectionNextFrame(GameObject model)
        {
            yield return new WaitForFixedUpdate();
            yield return null;

            _meshSelectionRefreshCoroutine = null;
            if (model == null || model != _currentActor || !_currentShowCollider || _colliderType != ColliderUtility.ColliderTypes.None)
            {
                yield break;
            }

            Collider newCollider = ColliderUtility.FindLargestEligibleTriggerCollider(model, _colliderScratch);
            // An unchanged selection keeps its existing visual.
            if (newCollider == _currentCollider)
            {
                yield break;
            }

            ClearColliderVisual();
            _currentCollider = newCollider;

            if (_currentCollider != null)
            {
                ColliderUtility.AddColliderVisual(_currentCollider, colliderVisualMaterial);
            }
        }

        private void StopMeshSelectionRefresh()
        {
            if (_meshSelectionRefreshCoroutine == null)
            {
                return;
            }

            StopCoroutine(_meshSelectionRefreshCoroutine);
            _meshSelectionRefreshCoroutine = null;
        }

        #endregion

        /// <summary>
        /// Enabled for Entity, Symbol and their subclasses; Symbols use the 2D viewer, everything
        /// else the 3D one, and the batch picker takes the viewer's file filters.
        /// </summary>
        protected override void OnSparkTypeLoaded(System.Type typeLoaded)
        {
            if (!(typeof(Entity).IsAssignableFrom(typeLoaded) || typeof(Symbol).IsAssignableFrom(typeLoaded)))
            {
                Disable();
            }
            else
            {
                Enable();
                if (typeof(Symbol).IsAssignableFrom(typeLoaded))
                {
                    modelViewerControl.SetMode(ModelViewerControl.ModelViewerMode.TwoDimensional);
                }
                else
                {
                    modelViewerControl.SetMode(ModelViewerControl.ModelViewerMode.ThreeDimensional);
                }

                if (batchModeFileControl != null)
                {
                    batchModeFileControl.SetFilters(modelViewerControl.GetFilters());
                }
            }
        }

        protected override void OnBatchModeChanged(bool isBatchMode)
        {
            if (batchModeContainerGO != null)
            {
                batchModeContainerGO.SetActive(isBatchMode);
            }
        }

        protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
        {
            // In batch mode a load task starts at once for every listed file, keyed by path;
            // ToDictionary throws on a repeated path.
            if (window.IsBatchMode)
            {
                if (batchModeFileControl == null)
                {
                    return SparkBuildResult.Failed("Batch Spark creation is not configured for the Builder Sparkify dialog.");
                }

                List<string> files = batchModeFileControl.GetFiles();
                Dictionary<string, System.Threading.Tasks.Task<GameObject>> actorLoaders = files.ToDictionary(
                    file => file,
                    file => modelViewerControl.BuildActorForFile(file));

                _window.BatchedFiles = files;
                _window.BatchedActorLoaders = actorLoaders;
                // Batch metadata uses only the batch type, with center and size fixed at zero and
                // one whatever the single-mode fields hold.
                ColliderUtility.ColliderTypes batchColliderType = batchDropdownColliderType != null ? (ColliderUtility.ColliderTypes)batchDropdownColliderType.value : DEFAULT_COLLIDER_TYPE;
                _window.SparkMetadata.KeyVals["ColliderType"] = batchColliderType.ToString();
                _window.SparkMetadata.KeyVals["ColliderCenter"] = Vector3.zero.ToString();
                _window.SparkMetadata.KeyVals["ColliderSize"] = Vector3.one.ToString();
            }
            else
            {
                // Exact type equality is used here, so a Symbol subclass takes the model path
                // rather than the image path.
                bool isSymbol = window.SparkBaseType == typeof(Symbol);
                Texture2D texture = isSymbol ? modelViewerControl.LoadedImage : modelViewerControl.ActorPreview;
                GameObject modelGO = isSymbol ? modelViewerControl.LoadedImageModel : modelViewerControl.LoadedModel;
                string path = isSymbol ? modelViewerControl.PathToLoadedImage : modelViewerControl.PathToLoadedModel;
                // Only Symbol and Entity base types require a loaded actor; other types proceed
                // without one.
                if ((isSymbol || window.SparkBaseType == typeof(Entity))
                    && !modelViewerControl.HasLoadedActor)
                {
                    return SparkBuildResult.Failed(NoActorModelWasProvidedErrorMessage);
                }

                _window.ActorPreview = texture;
                _window.ActorModel = modelGO;
                _window.PathToActor = path;
                (int type, string typeName, Vector3 center, Vector3 size) = GetColliderSettings();
                _window.SparkMetadata.KeyVals["ColliderType"] = typeName;
                // The None type records the default zero center and unit size instead of the
                // stored values.
                _window.SparkMetadata.KeyVals["ColliderCenter"] = _colliderType == ColliderUtility.ColliderTypes.None ? Vector3.zero.ToString() : center.ToString();
                _window.SparkMetadata.KeyVals["ColliderSize"] = _colliderType == ColliderUtility.ColliderTypes.None ? Vector3.one.ToString() : size.ToString();
            }

            return SparkBuildResult.Successful;
        }

        /// <summary>
        /// The window gets the Spark's actor path, the viewer mode follows whether the Spark is a
        /// Symbol, and the viewer then receives the path and the actor.
        /// </summary>
        protected override void OnSparkLoaded(Common.Assets.Types.Sparks.Spark spark)
        {
            _window.PathToActor = spark.ActorPath;
            if (spark is Symbol)
            {
                modelViewerControl.SetMode(ModelViewerControl.ModelViewerMode.TwoDimensional);
            }
            else
            {
                modelViewerControl.SetMode(ModelViewerControl.ModelViewerMode.ThreeDimensional);
            }

            modelViewerControl.SetModelPath(spark.ActorPath);
            modelViewerControl.SetModelActor(spark.Actor);
        }

        /// <summary>
        /// The section is disabled when the template needs no model, unless the base type is
        /// Symbol; otherwise the template chooses the viewer mode.
        /// </summary>
        protected override void OnTemplateLoaded(TemplateMetadata metadata)
        {
            if (!metadata.RequireModel && _window.SparkBaseType != typeof(Symbol))
            {
                Disable();
            }
            else
            {
                Enable();
                modelViewerControl.SetMode(metadata.ModelType);
            }
        }
    }
}
