/*
 * Provides the chapter graph's node UI. ChapterNode binds to a BindableChapter, ChapterStart or
 * ChapterEnd target. For a real chapter it shows an editable name, and wires selection on edit,
 * the delete and open buttons and a keyboard delete over the UI selection. For the two sentinels
 * it shows a fixed label. ChapterNodeErrorEffect follows a chapter's sparks and behaviors to show
 * an error badge with a tooltip. ChapterNodeSelectionEffect toggles two highlights from AssetCache
 * state. ClickToDeselectAssetType clears selection when its background is clicked, while passing
 * the press on to its ancestors.
 */
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using ValdeDor.Common.Framework.Windowing.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Text = ValdeDor.Common.Utilities.UI.UGUIWrappers.Text;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// Awake fetches ChapterNodeSelectionEffect with GetComponent, and InnerBind calls Init on it
    /// without a null check, so the component must be present.
    /// </summary>
    [RequireComponent(typeof(ChapterNodeSelectionEffect))]
    public class ChapterNode : Node, ISelectable
    {
        [SerializeField]
        Text text;
        [SerializeField]
        TextInput textInput;
        [SerializeField]
        Button deleteButton;
        [SerializeField]
        Button openButton;
        [SerializeField]
        InputActionReference deleteActionRef;
        [SerializeField]
        ChapterNodeErrorEffect errorEffect;

        /// <summary>
        /// Ties Chapter.Name and TextInput.Value both ways, so renaming in the field renames the
        /// chapter and outside renames update the field.
        /// </summary>
        readonly PropertyBond2Way<Chapter, string, TextInput> chapterBond = new PropertyBond2Way<Chapter, string, TextInput>(
            nameof(Chapter.Name),
            nameof(TextInput.Value),
            true);

        ChapterNodeSelectionEffect selectionEffect;

        /// <summary>
        /// Start and End nodes never set targetChapter, so they always report false here.
        /// </summary>
        public bool IsSelected => targetChapter != null && AssetCache.Instance.ChaptersSelectedInUI.Contains(targetChapter);

        Chapter targetChapter;

        protected override void Awake()
        {
            base.Awake();

            selectionEffect = GetComponent<ChapterNodeSelectionEffect>();

            if(deleteButton)
                deleteButton.onClick.AddListener(Delete);
            if(openButton)
                openButton.onClick.AddListener(OpenChapterDialog);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // OnDisable undoes this subscription. The immediate refresh makes the open button
            // match the current play-mode state before any change event arrives.
            StateData.Instance.PropertyChanged += HandlePlayModeStateChanged;
            RefreshOpenButton();

            if(deleteActionRef)
            {
                deleteActionRef.action.Enable();
                // Every enabled chapter node subscribes, so one key press reaches
                // DeleteAllSelected once per node. The first call empties the shared selection,
                // and the later calls return on Count == 0.
                deleteActionRef.action.performed += DeleteAllSelected;
            }
        }

        protected override void OnDisable()
        {
            StateData.Instance.PropertyChanged -= HandlePlayModeStateChanged;
            if(deleteActionRef)
                deleteActionRef.action.performed -= DeleteAllSelected;

            base.OnDisable();
        }

        void HandlePlayModeStateChanged(object sender, PropertyChangedEventArgs args)
        {
            switch(args.PropertyName)
            {
                // Only these three play-mode properties affect whether the chapter can be changed;
                // other property changes are ignored.
                case nameof(StateData.PlayModeActive):
                case nameof(StateData.PlayModeTransitioning):
                case nameof(StateData.PlayModeRestorationPending):
                    RefreshOpenButton();
                    break;
            }
        }

        void RefreshOpenButton()
        {
            if(openButton)
                openButton.interactable = CanManuallyChangeChapter();
        }

        static bool CanManuallyChangeChapter()
        {
            // Used for the button's interactable state, and checked again in OpenChapterDialog and
            // ChangeChapter because the state can change while a dialog is open.
            return BuilderPlaybackPolicy.CanManuallyChangeChapter;
        }

        protected override void Init()
        {
            base.Init();

            // Both fields are used without null checks in InnerBind and GetKeywords.
            Check.Dependency(this, text);
            Check.Dependency(this, textInput);
        }

        protected override void InnerBind()
        {
            if(Target is BindableChapter bindableChapter)
            {
                // Cached as a plain Chapter for IsSelected and the handlers; InnerUnbind resets it
                // to null.
                targetChapter = bindableChapter.Target;

                text.gameObject.SetActive(false);
                textInput.gameObject.SetActive(true);
                chapterBond.Bind((bindableChapter.Target, textInput));
                // Starting to edit the name selects the chapter: additively with Shift held,
                // otherwise alone.
                textInput.EditSessionBeginning += SelectChapterForEditing;
                selectionEffect.Init(bindableChapter.Target);
                if(errorEffect)
                    errorEffect.Init(bindableChapter.Target);
                deleteButton.gameObject.SetActive(true);
                openButton.gameObject.SetActive(true);
            }
            else if(Target is ChapterStart)
            {
                // Start and End are sentinels rather than chapters, so they get a fixed label and
                // no open or delete buttons.
                text.gameObject.SetActive(true);
                textInput.gameObject.SetActive(false);
                text.Value = "Start";
                openButton.gameObject.SetActive(false);
                deleteButton.gameObject.SetActive(false);
            }
            else if(Target is ChapterEnd)
            {
                text.gameObject.SetActive(true);
                textInput.gameObject.SetActive(false);
                text.Value = "End";
                openButton.gameObject.SetActive(false);
                deleteButton.gameObject.SetActive(false);
            }
        }

        protected override void InnerUnbind()
        {
            if(Target is ChapterStart)
            {
                // Unbinding the Start node clears the Output list of
                // UILists.ChapterStartConnectable; the End node below clears the Input list of
                // ChapterEndConnectable.
                UILists.ChapterStartConnectable.Output.Clear();
            }
            else if(Target is ChapterEnd)
            {
                UILists.ChapterEndConnectable.Input.Clear();
            }
            else
            {
                // Mirrors the subscriptions and bindings made in the BindableChapter branch of
                // InnerBind.
                textInput.EditSessionBeginning -= SelectChapterForEditing;
                chapterBond.Dispose();
                if(errorEffect)
                    errorEffect.Unbind();
            }

            // Once this is null, IsSelected returns false and SelectChapterForEditing does nothing
            // for the unbound node.
            targetChapter = null;

            base.InnerUnbind();
        }

        void SelectChapterForEditing(object sender, EventArgs args)
        {
            // An already-selected chapter is left as it is, so starting an edit does not change
            // the current selection.
            if(targetChapter == null || IsSelected)
                return;

            if(InputManager.IsShiftHeld)
                UIManager.SelectAdditive(Target);
            else
                UIManager.SelectSolo(Target);
        }

        public override IEnumerable<string> GetKeywords()
        {
            foreach(var keyword in base.GetKeywords())
                yield return keyword;

            // After binding only one of the two controls is active. The node is therefore
            // searchable by "Start", "End" or the chapter's current name.
            if(text.isActiveAndEnabled)
                yield return text.Value;
            if(textInput.isActiveAndEnabled)
                yield return textInput.Value;
        }

        void Delete()
        {
            // Only real chapters can be deleted; the sentinels and a binding without a chapter do
            // nothing.
            if(!(Target is BindableChapter bindableChapter))
                return;

            if(bindableChapter.Target == null)
                return;

            AssetCache.Instance.DeleteChapter(bindableChapter.Target);
        }

        void OpenChapterDialog()
        {
            if(!CanManuallyChangeChapter())
                return;

            var selectedChapter = AssetCache.Instance.SelectedChapter;
            // Leaving the opened chapter while it has blocking behavior errors shows a warning
            // instead of the normal confirmation. For example, if A is open with errors, opening B
            // warns, but opening A again does not. "Stay" has no handler, so it only closes the
            // dialog.
            if(selectedChapter != targetChapter && BehaviorGraphValidation.HasBlockingErrors(selectedChapter))
            {
                ModalDialogManager.Instance.ShowDialog("Behavior Graph Errors",
                                                       "This chapter has unresolved behavior errors. Change chapters anyway?",
                                                       new()
                                                       {
                                                           new()
                                                           {
                                                               Text = "Stay",
                                                           },
                                                           new()
                                                           {
                                                               Text = "Change Chapter",
                                                               OnButtonPressed = ChangeChapter
                                                           }
                                                       },
                                                       "Default",
                                                       false);
            }
            else
            {
                ModalDialogManager.Instance.ShowDialog("Open Chapter",
                                                       $"Do you want to open the chapter \"{targetChapter.Name}\"?",
                                                       new()
                                                       {
                                                           new()
                                                           {
                                                               Text = "Yes",
                                                               OnButtonPressed = ChangeChapter
                                                           },
                                                           new()
                                                           {
                                                               Text = "No"
                                                           }
                                                       },
                                                       "Default",
                                                       true);
            }
        }

        void ChangeChapter()
        {
            if(!CanManuallyChangeChapter())
                return;

            // Rechecked first because the play-mode state may have changed while the dialog was
            // open.
            StateManager.Instance.Assets.SelectedChapter = targetChapter;
        }

        void DeleteAllSelected(InputAction.CallbackContext obj)
        {
            // Keyboard deletion is ignored during play-mode restoration and while
            // IsNonPanelControlSelected reports a selected control.
            if(StateData.Instance.PlayModeRestorationPending)
                return;

            if(EventSystem.current.IsNonPanelControlSelected())
                return;

            DeleteAllSelected();
        }

        void DeleteAllSelected()
        {
            var uis = AssetCache.Instance.ChaptersSelectedInUI;
            if(uis.Count == 0)
                return;

            // All deletions in this pass are recorded as one undo group, closed by SubmitGroup at
            // the end.
            UndoManager.StartGroup("delete selected chapters");

            for(var i = uis.Count - 1; i >= 0; i--)
            {
                var ui = uis[i];
                // The currently opened chapter is never deleted this way. It is still dropped from
                // the UI selection by the Clear below.
                if(AssetCache.Instance.SelectedChapter == ui)
                    continue;
                ui.QueueDestroy();
                // Each chapter is queued for destruction together with its node UI, rather than
                // removed at once.
                UIData.Instance.QueueDestroyChapterUI(ui);
            }

            // Empties the shared selection. Other nodes handling the same key press then find
            // Count == 0 and return.
            uis.Clear();

            UndoManager.SubmitGroup();
        }
    }

    /// <summary>
    /// Shows an error badge on a chapter node when BehaviorGraphValidation reports blocking errors
    /// for that chapter. The tooltip gives the reported reason, or a default text when the reason
    /// is empty.
    /// </summary>
    public class ChapterNodeErrorEffect : UIBehaviour
    {
        const string DEFAULT_ERROR_REASON = "This chapter contains one or more behavior errors.";

        [SerializeField]
        GameObject _effectObject;
        [SerializeField]
        List<Graphic> _effectGraphics = new();
        [SerializeField]
        TooltipTrigger _effectTooltip;

        /// <summary>
        /// These lists record exactly which sparks and behaviors got handlers, so
        /// StopObservingBehaviors can detach them even after the chapter's contents have changed.
        /// </summary>
        readonly List<Spark> _observedSparks = new();
        readonly List<INotifyPropertyChanged> _observedBehaviors = new();
        Chapter _chapter;

        protected override void Awake()
        {
            base.Awake();

            Check.Dependency(this, _effectObject);
            // Colour and tooltip raycast padding are applied once here, not on each Refresh.
            BehaviorGraphValidationVisuals.ApplyErrorColor(_effectGraphics);
            BehaviorGraphValidationVisuals.ApplyTooltipRaycastPadding(_effectTooltip, _effectGraphics);
        }

        public void Init(Chapter chapter)
        {
            Check.NotNull(chapter);

            // Detaches from any chapter bound earlier, so calling Init again never leaves stale
            // handlers behind.
            Unbind();

            _chapter = chapter;
            _chapter.Sparks.CollectionChanged += OnSparksChanged;
            // Selection matters because sparks and behaviors are only observed while the chapter
            // is selected. A selection change therefore has to rebuild the subscriptions.
            AssetCache.Instance.OnSelectedChapterChangeDone += OnSelectedChapterChangeDone;

            ObserveBehaviors();
            Refresh();
        }

        public void Unbind()
        {
            if(_chapter != null)
                _chapter.Sparks.CollectionChanged -= OnSparksChanged;

            // Guarded because Unbind also runs from OnDestroy.
            if(AssetCache.Instance != null)
                AssetCache.Instance.OnSelectedChapterChangeDone -= OnSelectedChapterChangeDone;
            StopObservingBehaviors();

            _chapter = null;
            // An unbound effect never shows the badge.
            SetErrorVisibility(false);
        }

        protected override void OnDestroy()
        {
            Unbind();

            base.OnDestroy();
        }

        void OnSparksChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Sparks may have been added or removed, so subscriptions are rebuilt from scratch
            // before the badge is recomputed.
            ObserveBehaviors();
            Refresh();
        }

        void OnSparkBehaviorsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            ObserveBehaviors();
            Refresh();
        }

        void OnSelectedChapterChangeDone(object sender, Chapter selectedChapter)
        {
            ObserveBehaviors();
            Refresh();
        }

        void ObserveBehaviors()
        {
            StopObservingBehaviors();
            // Only the selected chapter is watched in detail. Other chapters still refresh on
            // spark list changes and on selection changes.
            if(_chapter == null || !_chapter.IsSelected)
                return;

            foreach(var spark in _chapter.Sparks)
            {
                if(spark == null)
                    continue;

                // Adding or removing a cause or effect instance changes the behavior set, so both
                // collections trigger a rebuild.
                spark.CauseInstances.CollectionChanged += OnSparkBehaviorsChanged;
                spark.EffectInstances.CollectionChanged += OnSparkBehaviorsChanged;
                _observedSparks.Add(spark);
            }

            foreach(var behavior in _chapter.GetBehaviors())
            {
                // Behaviors that do not implement INotifyPropertyChanged cannot report validation
                // changes. They are only re-evaluated when another event triggers Refresh.
                if(!(behavior is INotifyPropertyChanged notifyPropertyChanged))
                    continue;

                notifyPropertyChanged.PropertyChanged += OnBehaviorChanged;
                _observedBehaviors.Add(notifyPropertyChanged);
            }
        }

        void StopObservingBehaviors()
        {
            foreach(var spark in _observedSparks)
            {
                spark.CauseInstances.CollectionChanged -= OnSparkBehaviorsChanged;
                spark.EffectInstances.CollectionChanged -= OnSparkBehaviorsChanged;
            }
            _observedSparks.Clear();

            foreach(var behavior in _observedBehaviors)
                behavior.PropertyChanged -= OnBehaviorChanged;
            _observedBehaviors.Clear();
        }

        void OnBehaviorChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only these two validation properties can change the result of Refresh; other
            // property changes are ignored.
            if(args.PropertyName == nameof(IBehavior.ValidationSeverity) ||
               args.PropertyName == nameof(IBehavior.ErrorReason))
            {
                Refresh();
            }
        }

        void Refresh()
        {
            // With no errors, the tooltip still gets the default text but is disabled by
            // SetErrorVisibility. With errors but an empty reason, the default text is shown.
            var hasBlockingErrors = BehaviorGraphValidation.TryGetBlockingErrorReason(_chapter, out var errorReason);
            SetErrorVisibility(hasBlockingErrors);
            SetErrorTooltip(hasBlockingErrors && !string.IsNullOrEmpty(errorReason)
                                ? errorReason
                                : DEFAULT_ERROR_REASON);
        }

        void SetErrorTooltip(string reason)
        {
            if(_effectTooltip != null)
                _effectTooltip.text = reason;
        }

        void SetErrorVisibility(bool isError)
        {
            if(_effectObject != null)
                _effectObject.SetActive(isError);
            if(_effectTooltip != null)
                _effectTooltip.enabled = isError;
            // In UGUI the last sibling draws on top, so a visible badge is raised above its
            // siblings.
            if(isError)
                transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Keeps two highlights in step with AssetCache. selectedEffectObject marks membership in the
    /// UI selection, and effectObject marks the chapter that is currently open.
    /// </summary>
    public class ChapterNodeSelectionEffect : UIBehaviour
    {
        [SerializeField]
        GameObject effectObject;
        [SerializeField]
        GameObject selectedEffectObject;

        Chapter chapter;

        protected override void Awake()
        {
            base.Awake();

            Check.Dependency(this, effectObject);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Subscriptions follow the enabled state and are removed in OnDisable.
            AssetCache.Instance.PropertyChanged += UpdateEffect;
            AssetCache.Instance.ChaptersSelectedInUI.CollectionChanged += UpdateEffect;
        }

        protected override void OnDisable()
        {
            AssetCache.Instance.PropertyChanged -= UpdateEffect;
            AssetCache.Instance.ChaptersSelectedInUI.CollectionChanged -= UpdateEffect;

            base.OnDisable();
        }

        public void Init(Chapter chapter)
        {
            Check.NotNull(chapter);

            this.chapter = chapter;

            // Applied immediately so the highlights match the current state without waiting for a
            // change event.
            UpdateEffect();
        }

        /// <summary>
        /// Only SelectedChapter changes matter here: they move the open-chapter highlight. The
        /// UI selection is followed through its collection event.
        /// </summary>
        void UpdateEffect(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName != nameof(AssetCache.SelectedChapter))
                return;

            UpdateEffect();
        }

        /// <summary>
        /// Any change to the UI selection re-evaluates both highlights.
        /// </summary>
        void UpdateEffect(object sender, NotifyCollectionChangedEventArgs e) => UpdateEffect();

        void UpdateEffect()
        {
            // Both checks compare against the chapter passed to Init.
            selectedEffectObject.SetActive(AssetCache.Instance.ChaptersSelectedInUI.Contains(chapter));
            effectObject.gameObject.SetActive(AssetCache.Instance.SelectedChapter == chapter);
        }
    }

    /// <summary>
    /// Placed on a background area: clicking it with the configured button clears the selection for
    /// one asset type, and optionally all selected UI elements.
    /// </summary>
    public class ClickToDeselectAssetType : UIBehaviour, IPointerClickHandler, IPointerDownHandler
    {
        [SerializeField]
        AssetType assetType;
        [SerializeField]
        PointerEventData.InputButton inputButton;
        [SerializeField]
        private bool deselectOtherUIElements = true;

        protected override void Awake()
        {
            base.Awake();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks with other pointer buttons are ignored.
            if(eventData.button != inputButton)
                return;

            UIManager.DeselectAll(assetType);
            // When enabled, generic element selection is cleared as well as the asset-type
            // selection.
            if(deselectOtherUIElements)
                UIData.Instance.SelectedElements.Clear();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Handling pointer-down makes this object the press target, so the press is passed on
            // to the ancestors by hand. Starting at the parent avoids calling this method again on
            // its own object.
            transform.parent.SendMessageUpwards("OnPointerDown", eventData);
        }
    }
}
