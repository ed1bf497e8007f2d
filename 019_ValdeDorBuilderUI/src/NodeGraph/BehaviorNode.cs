/*
 * Displays one cause or effect behavior as a graph node. Binding takes the behavior from the bound
 * target, links the owning spark's name two ways to a label, sets the behavior label, hands the
 * behavior to optional selection and error overlays, and puts tooltips on connection sockets. Each
 * LateUpdate grows the name label to fit wrapped text and, on a timer, shows or hides parameter
 * controls whose targets changed visibility, calling DirtyLayout whenever a size changes. A delete
 * button and an input action both delete every selected behavior, not only this node's, and
 * InnerUnbind undoes the binding steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Windowing;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Text = ValdeDor.Common.Utilities.UI.UGUIWrappers.Text;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class BehaviorNode : Node, ISelectable
    {
        [SerializeField] private Text sparkLabel = default;
        [SerializeField] private Text behaviorLabel = default;
        [SerializeField] private BehaviorNodeSelectionEffect selectionEffect = default;
        [SerializeField] private BehaviorNodeErrorEffect errorEffect = default;
        [SerializeField] private Button deleteButton = default;
        [SerializeField] private InputActionReference deleteActionRef = default;

        /// <summary>
        /// Parameter visibility is polled on this timer in LateUpdate instead of every frame;
        /// OnEnable gives it a random starting value.
        /// </summary>
        [SerializeField] private TickTimer paramVisibilityPollTick = new TickTimer(10f, 0f);

        /// <summary>
        /// Starts at -1 so the first measurement never matches the cache, since a measured width
        /// must be above zero.
        /// </summary>
        private float _lastMeasuredNameWidth = -1f;

        /// <summary>
        /// Two-way link between the spark's NameInstance and the label's Value, passing strings
        /// through unchanged in both directions.
        /// </summary>
        private PropertyBond2Way<Spark, string, Text, string> nameBond = new PropertyBond2Way<Spark, string, Text, string>
            (nameof(Spark.NameInstance), nameof(Text.Value), s => s, s => s, true);

        private IBehavior targetBehavior;
        /// <summary>
        /// Reads the shared selection list, so it is false while no behavior is bound.
        /// </summary>
        public bool IsSelected => targetBehavior != null && Singleton<AssetCache>.Instance.SelectedBehaviors.Contains(targetBehavior);

        private TMP_Text _nameText;
        private RectTransform _nameRect;
        /// <summary>
        /// Taken from the label rect in Init, before any resizing; it serves as both the minimum
        /// height and the single-line reference.
        /// </summary>
        private float _singleLineNameHeight;
        private string _lastMeasuredName;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (deleteActionRef)
            {
                deleteActionRef.action.Enable();
                deleteActionRef.action.performed += DeleteAllSelected;
            }

            // A random value in [0,1] staggers the timers of nodes enabled in the same frame.
            paramVisibilityPollTick.currentTickTimer = UnityEngine.Random.value;
        }

        protected override void OnDisable()
        {
            if (deleteActionRef)
            {
                deleteActionRef.action.performed -= DeleteAllSelected;
            }

            base.OnDisable();
        }

        protected override void LateUpdate()
        {
            UpdateNameLabelHeight();
            base.LateUpdate();
            if (paramVisibilityPollTick.TryTick(Time.deltaTime)) UpdateParamVisibility();
        }

        protected override void Init()
        {
            base.Init();
            Check.Dependency(this, sparkLabel, nameof(sparkLabel));
            Check.Dependency(this, behaviorLabel, nameof(behaviorLabel));
            Check.Dependency(this, deleteButton, nameof(deleteButton));

            // The label component is looked up only once. If it is missing, _nameRect stays unset
            // and UpdateNameLabelHeight returns early on the null _nameText.
            if (_nameText == null)
            {
                _nameText = sparkLabel.GetComponent<TMP_Text>();
                Check.Dependency(this, _nameText, nameof(_nameText));
                if (_nameText == null) return;
                _nameRect = _nameText.rectTransform;
                _singleLineNameHeight = _nameRect.rect.height;
            }
        }

        protected override void InnerBind()
        {
            if (Target is ISettings settingsOwner)
            {
                settingsBinder.Bind(settingsOwner.Settings);
                settingsBinder.Modified += DirtyLayout;
            }

            // The cause and effect checks are independent. For any other target, spark stays null,
            // so no name bond is made and targetBehavior stays unset.
            Spark spark = null;
            if (Target is BindableCause cause)
            {
                targetBehavior = cause.Target;
                spark = cause.Target.Spark as Spark;
                behaviorLabel.Value = cause.Label;
                if (selectionEffect) selectionEffect.Init(cause.Target);
                if (errorEffect) errorEffect.Init(cause.Target);
                AddTooltips(cause.Target.OutputTooltips);
            }

            if (Target is BindableEffect effect)
            {
                targetBehavior = effect.Target;
                spark = effect.Target.Spark as Spark;
                behaviorLabel.Value = effect.Label;
                if (selectionEffect) selectionEffect.Init(effect.Target);
                if (errorEffect) errorEffect.Init(effect.Target);
                AddTooltips(effect.Target.OutputTooltips);
            }

            if (spark != null)
            {
                nameBond.Bind((spark, sparkLabel));
                UpdateNameLabelHeight();
            }
            // Added on every bind and removed in InnerUnbind, so listeners don't pile up across
            // rebinds.
            if (deleteButton) deleteButton.onClick.AddListener(DeleteAllSelected);
            UpdateParamVisibility();
        }

        /// <summary>
        /// Sizes the label from the measured height of the text plus the padding the rect has
        /// beyond a one-line "Ag" measurement. Example: a single-line height of 24 and "Ag"
        /// measuring 20 give 4 of padding; text wrapping to 40 then yields ceil(44) = 44. The
        /// result never drops below the single-line height.
        /// </summary>
        private void UpdateNameLabelHeight()
        {
            if (Target == null || _nameText == null) return;

            float width = _nameRect.rect.width;
            if (width <= 0) return; // layout not ready yet

            string text = _nameText.text ?? string.Empty;
            // Skips the work when neither the text nor the width has changed since the last
            // measurement.
            if (text == _lastMeasuredName && Mathf.Approximately(width, _lastMeasuredNameWidth)) return;

            _lastMeasuredName = text;
            _lastMeasuredNameWidth = width;

            float earthRef   = _nameText.GetPreferredValues("Ag", width, float.PositiveInfinity).y;
            float textCost   = _nameText.GetPreferredValues(text,  width, float.PositiveInfinity).y;
            float descenderCost = Mathf.Max(0f, _singleLineNameHeight - earthRef);

            float height = Mathf.Max(_singleLineNameHeight, Mathf.Ceil(textCost + descenderCost));
            // Leaving early when the height already matches keeps layout from being dirtied every
            // frame.
            if (Mathf.Approximately(_nameRect.rect.height, height)) return;

            _nameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            DirtyLayout(this, EventArgs.Empty);
        }

        /// <summary>
        /// The order matters: tooltips come off while connectionBinders still exist, the error
        /// overlay detaches, the name bond and the settings binding are released, and the behavior
        /// is cleared before the base unbinds.
        /// </summary>
        protected override void InnerUnbind()
        {
            if (Target is BindableCause || Target is BindableEffect)
            {
                RemoveTooltips();
            }

            if (errorEffect) errorEffect.Unbind();

            nameBond.Dispose();
            settingsBinder.Modified -= DirtyLayout;
            settingsBinder.Unbind();
            if (deleteButton) deleteButton.onClick.RemoveListener(DeleteAllSelected);
            targetBehavior = null;
            base.InnerUnbind();
        }

        /// <summary>
        /// Yields the base keywords, then the spark name and the behavior label.
        /// </summary>
        public override IEnumerable<string> GetKeywords()
        {
            foreach (var keyword in base.GetKeywords())
                yield return keyword;
            yield return sparkLabel.Value;
            yield return behaviorLabel.Value;
        }

        /// <summary>
        /// Walking from the end keeps the remaining indices valid if destroying an item also
        /// removes it from the list. The final Clear empties the selection either way.
        /// </summary>
        private void DeleteAllSelected()
        {
            var selected = Singleton<AssetCache>.Instance.SelectedBehaviors;
            for (int i = selected.Count - 1; i >= 0; i--)
            {
                var behavior = selected[i];
                behavior.QueueDestroy();
                Singleton<UIData>.Instance.NotifyDeletedAsset(behavior.GuidInstance);
            }
            selected.Clear();
        }
        /// <summary>
        /// Every enabled node subscribes to the action, so one press runs this once per node. The
        /// first run clears the selection, so later runs find nothing to delete. Deletion is
        /// ignored while play-mode restoration is pending or a non-panel control is selected.
        /// </summary>
        private void DeleteAllSelected(InputAction.CallbackContext context)
        {
            if (Singleton<StateData>.Instance.PlayModeRestorationPending) return;
            if (EventSystem.current.IsNonPanelControlSelected()) return;
            DeleteAllSelected();
        }

        /// <summary>
        /// Tooltips pair with sockets by index. Extra entries on either side are ignored, and null
        /// or empty texts add no component.
        /// </summary>
        private void AddTooltips(IReadOnlyList<string> sourceTooltips)
        {
            for (int i = 0; i < sourceTooltips.Count && i < connectionBinders.Count; i++)
            {
                if (!string.IsNullOrEmpty(sourceTooltips[i]))
                {
                    var t = connectionBinders[i].gameObject.AddComponent<TooltipTrigger>();
                    t.text = sourceTooltips[i];
                    t.tooltipPositioningType = TooltipTrigger.TooltipPositioningType.RightOfPointer;
                }
            }
        }

        /// <summary>
        /// Removes the first TooltipTrigger on each socket, which matches the at most one that
        /// AddTooltips adds per bind.
        /// </summary>
        private void RemoveTooltips()
        {
            foreach (var socket in connectionBinders)
            {
                var tooltip = socket.gameObject.GetComponent<TooltipTrigger>();
                if (tooltip) Destroy(tooltip);
            }
        }

        /// <summary>
        /// Toggles only controls whose active state differs from their target's IsVisible, and
        /// dirties layout once for each change.
        /// </summary>
        private void UpdateParamVisibility()
        {
            foreach (var control in settingsBinder)
            {
                var visible = control.Target.IsVisible;
                if (visible == control.gameObject.activeSelf) continue;
                control.gameObject.SetActive(visible);
                DirtyLayout(this, EventArgs.Empty);
            }
        }
    }
}
