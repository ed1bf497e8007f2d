/*
 * Shows the traits of the selected spark as generated parameter controls grouped under section
 * headers. Everything is torn down and recreated on enable and on each selection change. With more
 * than one spark selected, the search box and spark label are hidden instead. LateUpdate polls the
 * bindings and controls on a timer, and rebuilds when any trait's IsVisible differs from its value
 * at build time. Search text toggles whether matching controls are interactable, and dropping an
 * asset swaps the selected spark for a loaded one of a compatible type.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI.Extensions;
using TMPro;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class TraitsInspector : MonoBehaviour, IPoll
    {
        [SerializeField]
        private TickTimer pollTick = new TickTimer(10, 0);

        [SerializeField]
        private TMP_InputField searchField;

        [SerializeField]
        private GameObject selectedSparkControl;
        
        [SerializeField]
        private TMP_Text selectedSparkLabel;

        [SerializeField]
        private Transform contentContainer;

        [SerializeField]
        private Text sectionHeaderPrefab;

        /// <summary>
        /// Filled in step with controls, so index i in both lists belongs to the same trait;
        /// RemoveTraits relies on this pairing.
        /// </summary>
        private readonly List<IBindableParam> paramSyncs = new List<IBindableParam>();
        /// <summary>
        /// A visibility snapshot that includes hidden traits, so a trait that becomes visible also
        /// triggers a rebuild.
        /// </summary>
        private readonly Dictionary<ITrait, bool> isTraitVisible = new Dictionary<ITrait, bool>();
        private readonly List<ParamControl> controls = new List<ParamControl>();
        private readonly List<Text> headers = new List<Text>();

        private AutoCompleteComboBox _autoCompleteComboBox;

        private ClearableObservableCollection<Spark> SelectedSparks => AssetCache.Instance.SelectedSparks;
        /// <summary>
        /// The first selected spark, or null when nothing is selected.
        /// </summary>
        private Spark SelectedSpark => SelectedSparks.Count > 0 ? SelectedSparks[0] : null;

        private void Awake()
        {
            Check.Dependency(this, contentContainer, nameof(contentContainer));
            Check.Dependency(this, sectionHeaderPrefab, nameof(sectionHeaderPrefab));
            // May be null; the multi-selection branch in Rebuild only applies when a combo box was
            // found.
            _autoCompleteComboBox = GetComponentInChildren<AutoCompleteComboBox>();
        }

        private void OnEnable()
        {
            SelectedSparks.CollectionChanged += Rebuild;
            // Builds right away so the current selection shows without waiting for a change event.
            Rebuild(this, EventArgs.Empty);

            if (searchField)
            {
                searchField.onValueChanged.AddListener(UpdateSearchInteractables);
            }
        }

        private void OnDisable()
        {
            // Controls and bindings are destroyed on disable and recreated by OnEnable.
            RemoveTraits();
            SelectedSparks.CollectionChanged -= Rebuild;

            if (searchField)
            {
                searchField.onValueChanged.RemoveListener(UpdateSearchInteractables);
            }
        }

        private void LateUpdate()
        {
            if (pollTick.TryTick(Time.deltaTime))
            {
                Poll();
            }
        }

        private void Rebuild(object sender, EventArgs e)
        {
            RemoveTraits();

            // With several sparks selected no traits are shown, and search and the spark label are
            // hidden.
            if (SelectedSparks.Count > 1 && _autoCompleteComboBox != null)
            {
                searchField.gameObject.SetActive(false);
                _autoCompleteComboBox.gameObject.SetActive(false);
                selectedSparkControl.SetActive(false);
                return;
            }
            searchField.gameObject.SetActive(true);
            _autoCompleteComboBox.gameObject.SetActive(true);
            if (SelectedSpark != null)
            {
                AddTraits(SelectedSpark);
                selectedSparkControl.SetActive(true);
                selectedSparkLabel.text = DisplayNameUtility.GetDisplayName(SelectedSpark.GetType(), SelectedSpark.Name);
            }
            else
            {
                selectedSparkControl.SetActive(false);
            }

            if (searchField)
            {
                // Reapplies the current search text to the newly created controls.
                UpdateSearchInteractables(searchField.text);
            }
        }

        public void Poll()
        {
            PollTraits();
            // Bindings and controls are polled before visibility is checked.
            PollVisibility();
        }

        private void PollTraits()
        {
            // Poll
            foreach (var paramSync in paramSyncs)
            {
                if (paramSync is IPoll poll)
                {
                    poll.Poll();
                }
            }
            foreach (var control in controls)
            {
                if (control is IPoll poll)
                {
                    poll.Poll();
                }
            }
        }

        private void PollVisibility()
        {
            if (SelectedSpark == null)
            {
                return;
            }

            // Show/Hide Traits
            foreach (var (trait, wasVisible) in isTraitVisible)
            {
                if (trait.IsVisible != wasVisible)
                {
                    // Rebuild clears isTraitVisible, which is being enumerated here, so the loop
                    // must break straight after it.
                    Rebuild(null, EventArgs.Empty);
                    break;
                }
            }
        }

        private void AddTraits(Spark spark)
        {
            foreach (var sparkType in spark.TraitSparkTypes)
            {
                // One header per trait spark type is added, even if every trait under it is later
                // skipped.
                var header = Instantiate(sectionHeaderPrefab, contentContainer);
                header.Value = DisplayNameUtility.GetDisplayName(sparkType);
                headers.Add(header);

                foreach (var trait in spark.GetTraitsBySparkType(sparkType))
                {
                    if (trait == null)
                    {
                        LogUtility.LogError($"Found null Trait in spark {spark.Name}");
                        continue;
                    }

                    // Deprecated and hidden-by-rule traits are never recorded in the snapshot, so
                    // they never trigger a rebuild.
                    if (DeprecatedAttribute.IsDeprecated(trait.GetType()))
                    {
                        Debug.LogWarning($"Trait {trait} is deprecated and will be hidden.");
                        continue;
                    }

                    if (ShouldHideTraitInInspector(spark, trait))
                    {
                        continue;
                    }

                    // Recorded before the visibility check so invisible traits are still watched
                    // by PollVisibility.
                    isTraitVisible.Add(trait, trait.IsVisible);

                    if (!trait.IsVisible)
                    {
                        continue;
                    }

                    var paramSync = trait.CreateParamSync();

                    ((IBuilderAxisMappingOptions)paramSync).UseBuilderAxisMapping = trait is TraitRotation3D || trait is TraitScale3D;
                    ((IBuilderAxisColorOptions)paramSync).UseBuilderAxisColors = trait is TraitPosition || trait is TraitAltitude || trait is TraitRotation3D;

                    var paramControl = SingletonScriptableObject<ParamControlPrefabRefs>.Instance.GetUIControlPrefab(trait);
                    if (paramControl == null)
                    {
                        // Traits without a matching prefab get no control, and their paramSync is
                        // dropped.
                        continue;
                    }

                    var control = Instantiate(paramControl, contentContainer);

                    if (control)
                    {
                        // The paramSync is stored only when a control exists, which keeps the two
                        // lists aligned.
                        paramSyncs.Add(paramSync);
                        control.Bind(paramSync);
                        controls.Add(control);
                    }
                    else
                    {
                        LogUtility.LogError($"Unable to generate UI control for trait with wrapped type {trait.WrappedType} in spark {spark.Name}.");
                    }
                }
            }
        }

        private static bool ShouldHideTraitInInspector(Spark spark, ITrait trait)
        {
            // World-space UI containers do not expose their 3D scale trait.
            return spark is WorldSpaceUIContainer && trait is TraitScale3D;
        }

        private void RemoveTraits()
        {
            isTraitVisible.Clear();
            for (int i = headers.Count - 1; i >= 0; i--)
            {
                Destroy(headers[i].gameObject);
                headers.RemoveAt(i);
            }
            // Removes control and paramSync pairs from the end. Each control is unbound before it
            // is destroyed, and the paramSync is unbound when it implements IBind.
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                controls[i].Unbind();
                Destroy(controls[i].gameObject);
                controls.RemoveAt(i);

                if (paramSyncs[i] is IBind bind)
                {
                    bind.Unbind();
                }
                paramSyncs.RemoveAt(i);
            }
        }

        private void UpdateSearchInteractables(string value)
        {
            // Every matchable found recursively under the controls is made interactable only if it
            // matches the search text.
            foreach (var matchable in IMatchableUtility.GetMatchablesRecursive(controls))
            {
                if (matchable is IInteractable interactable)
                {
                    interactable.IsInteractable = IMatchableUtility.Matches(matchable, value);
                }
            }
        }

        public void OnAssetDrop(Preview preview)
        {
            // Asset types whose name ends in "Map" are rejected.
            if (preview.Metadata.Type.EndsWith("Map"))
            {
                LogUtility.LogError("Trait Inspector does not allow swapping of non-sparks.");
                return;
            }

            var selectedSpark = AssetCache.Instance.SelectedSparks[0];
            var dropType = ValdeDor.Common.Utilities.Instantiate.GetTypeFromString(preview.Metadata.Type);

            // The dropped type must be the selected spark's type or derive from it.
            if (!selectedSpark.GetType().IsAssignableFrom(dropType))
            {
                LogUtility.LogError("Trait Inspector does not allow swapping of sparks of different types.");
                return;
            }

            var info = new Spark.BundledAssetInfo(System.IO.Path.GetFileName(preview.FilePath), preview.FilePath, "Spark");
            // Loading completes through the callback, and the replacement then runs as a coroutine
            // on this component.
            AssetLoader.LoadSpark(info, spark => {
                StartCoroutine(SparkReplacementUtility.ReplaceWithSparkCoroutine(selectedSpark, spark));
            }, false);
        }
    }
}
