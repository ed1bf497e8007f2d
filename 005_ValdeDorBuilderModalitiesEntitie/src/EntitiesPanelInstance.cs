/*
 * Binds one Entity to a hierarchy row so that the name field, the groups tooltip and the eye
 * toggle follow the model. SetEntityShown detaches any previous entity, then subscribes to the
 * entity's property changes, its groups collection and its visibility trait. Edits made in the row
 * flow the other way: renames and visibility changes become ModifyValueCommand objects that are
 * applied with Do and then recorded in UndoManager. UnbindEntity is the teardown shared by
 * rebinding, pooling and OnDestroy. The input field's character limit is recomputed from
 * SparkInstanceNameInputPolicy whenever the name is shown, selected, committed or changed
 * elsewhere.
 */
using System;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Builder.Modalities.EntitiesPanel
{
    // The visual representation of an entity used in the hierarchy panel of the Builder
    public class EntitiesPanelInstance : MonoBehaviour
    {
        public Entity SparkShown;

        [SerializeField] private Toggle _visibilityToggle;
        [SerializeField] private Sprite _eyeOnSprite;
        [SerializeField] private Sprite _eyeOffSprite;

        public Image Outline;
        public RawImage PreviewImage;
        public TMPro.TMP_Text NameLabel;
        public TooltipTrigger GroupsTooltip;
        public TMPro.TMP_InputField InstanceInputField;
        public Toggle SelectedToggle;
        private TraitVisible _visibilityTrait;
        private Image _visibilityIcon;

        private void Awake()
        {
            InstanceInputField.onEndEdit.AddListener(OnFinishedEditing);
            InstanceInputField.onSelect.AddListener(OnNameSelected);
            _visibilityToggle.onValueChanged.AddListener(OnVisibilityToggleChanged);
            // The icon is used only when the toggle's target graphic is an Image; otherwise the
            // null checks in UpdateVisibilityIcon and ConfigureVisibilityToggleColors skip all
            // icon updates.
            _visibilityIcon = _visibilityToggle.targetGraphic as Image;
            if (_visibilityIcon != null)
                _visibilityIcon.color = Color.white;
            ConfigureVisibilityToggleColors();
            // Rows start without the highlight until SetEntityShown checks the current selection.
            Outline.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            InstanceInputField.onSelect.RemoveListener(OnNameSelected);
            _visibilityToggle.onValueChanged.RemoveListener(OnVisibilityToggleChanged);
            UnbindEntity();
        }

        private void OnFinishedEditing(string edited)
        {
            // A row with no bound entity, such as one after ResetForPool, ignores edits.
            if (SparkShown is null) return;

            var before = SparkShown.NameInstance;
            var after = edited;

            // No Change
            if (before == after)
            {
                // The limit is reset even when nothing changed, because OnSparkPropertyChanged may
                // have raised it while the field was focused.
                InstanceInputField.characterLimit = ValdeDor.Builder.Manager.SparkInstanceNameInputPolicy.GetCharacterLimit(before);
                return;
            }

            // Do runs before recording so the undo entry only holds an applied change; the setter
            // closes over the entity captured here, so it targets that entity even after the row is rebound.
            var entity = SparkShown;
            ICommand command =
                new ModifyValueCommand<string>(before, after, s => entity.NameInstance = s);
            command.Do();
            // The undo label is built from the entity's runtime type name, giving "Edit <TypeName>
            // Name".
            UndoManager.RecordChange("Edit " + SparkShown.GetType().Name + " Name", command);
            InstanceInputField.characterLimit = ValdeDor.Builder.Manager.SparkInstanceNameInputPolicy.GetCharacterLimit(after);
        }

        private void OnNameSelected(string editedName)
        {
            // Selecting the field resets the limit to match the name currently stored on the
            // entity.
            if (SparkShown is not null)
                InstanceInputField.characterLimit = ValdeDor.Builder.Manager.SparkInstanceNameInputPolicy.GetCharacterLimit(SparkShown.NameInstance);
        }

        // Only show the toggle icon if the row is in the selected entities group
        public void ShowHideToggle(bool showToggle)
        {
            SelectedToggle.gameObject.SetActive(showToggle);
        }

        // Show/hide the UI effect to show if this row is highlighted
        public void SetOutlineActive(bool isActive)
        {
            Outline.gameObject.SetActive(isActive);
        }

        // Connect a spark to this UI instance
        public void SetEntityShown(Entity ent)
        {
            // Unbinding first stops a reused row from keeping handlers on its previous entity,
            // whose changes would otherwise keep writing into this row.
            UnbindEntity();

            SparkShown = ent;
            // ent must be non-null; a null argument throws here, after the old entity has already
            // been unbound.
            SparkShown.PropertyChanged += OnSparkPropertyChanged;
            PreviewImage.texture = ent.Preview;
            NameLabel.text = ent.Name;
            InstanceInputField.characterLimit = ValdeDor.Builder.Manager.SparkInstanceNameInputPolicy.GetCharacterLimit(ent.NameInstance);
            // Writes the name without raising the field's change events.
            InstanceInputField.SetTextWithoutNotify(ent.NameInstance);
            // The highlight reflects whether this entity is already among the selected sparks in
            // AssetCache.
            SetOutlineActive(Singleton<AssetCache>.Instance.SelectedSparks.Contains(SparkShown));

            Entity.TraitGroups groups = ent.GetTrait<Entity.TraitGroups>();
            if (groups is not null)
                groups.Value.CollectionChanged += OnGroupsChanged;

            BindVisibilityTrait(ent.GetTrait<TraitVisible>());

            // Called directly with null arguments to build the tooltip for the current groups; the
            // handler ignores both sender and event arguments.
            OnGroupsChanged(null, null);
        }

        // Cleans the instance up to be reused in a different row
        public void ResetForPool()
        {
            UnbindEntity();
        }

        // Update the tooltip to show prefab groups shared between entities
        private void OnGroupsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The groups are read from SparkShown rather than from the sender. A missing or empty
            // list hides the tooltip; otherwise the group names are joined one per line, so groups
            // "A" and "B" give "A\nB".
            Entity.TraitGroups groupsTrait = SparkShown.GetTrait<Entity.TraitGroups>();

            if ( groupsTrait is null || groupsTrait.Value.Count == 0 )
            {
                GroupsTooltip.gameObject.SetActive(false); // don't show tooltip
                return;
            }
            else GroupsTooltip.gameObject.SetActive(true); // show tooltip

            string tooltip = string.Join('\n', SparkShown.GetTrait<Entity.TraitGroups>().Value);
            GroupsTooltip.UpdateTooltip(tooltip);
        }

        private void UnbindEntity()
        {
            // Runs before the null check, so the visibility handler is detached even when no
            // entity is bound.
            UnbindVisibilityTrait();

            if (SparkShown == null) return;

            SparkShown.PropertyChanged -= OnSparkPropertyChanged;

            Entity.TraitGroups groups = SparkShown.GetTrait<Entity.TraitGroups>();
            if (groups is not null)
                groups.Value.CollectionChanged -= OnGroupsChanged;

            SparkShown = null;
        }

        private void BindVisibilityTrait(TraitVisible visibilityTrait)
        {
            _visibilityTrait = visibilityTrait;
            // Entities without a TraitVisible get a non-interactable toggle that shows the eye-off
            // state.
            _visibilityToggle.interactable = _visibilityTrait != null;

            if (_visibilityTrait == null)
            {
                UpdateVisibilityToggle(false);
                return;
            }

            _visibilityTrait.OnValueChanged += OnVisibilityTraitChanged;
            // The toggle starts from the trait's current value; later changes arrive through
            // OnVisibilityTraitChanged.
            UpdateVisibilityToggle(_visibilityTrait.Value);
        }

        private void UnbindVisibilityTrait()
        {
            if (_visibilityTrait == null)
                return;

            _visibilityTrait.OnValueChanged -= OnVisibilityTraitChanged;
            _visibilityTrait = null;
        }

        private void OnVisibilityToggleChanged(bool isVisible)
        {
            // When there is no trait, or the value already matches, only the icon is refreshed and
            // no undo entry is recorded.
            if (_visibilityTrait == null || _visibilityTrait.Value == isVisible)
            {
                UpdateVisibilityIcon(isVisible);
                return;
            }

            // Record this first so Redo can restore the registered trait instance.
            var visibilityTrait = _visibilityTrait;
            // The setter closes over the captured trait, so undo and redo still target that trait
            // after the row is rebound.
            ICommand command = new ModifyValueCommand<bool>(visibilityTrait.Value, isVisible, value => visibilityTrait.Value = value);
            command.Do();
            UndoManager.RecordChange("Modify " + visibilityTrait.Label, command);
        }

        private void OnVisibilityTraitChanged(TraitVisible.OnValueChangedStruct value)
        {
            UpdateVisibilityToggle(value.NewValue);
        }

        private void UpdateVisibilityToggle(bool isVisible)
        {
            // Setting the value without notifying keeps model-driven updates from re-entering
            // OnVisibilityToggleChanged and recording another undo entry.
            _visibilityToggle.SetIsOnWithoutNotify(isVisible);
            UpdateVisibilityIcon(isVisible);
        }

        private void UpdateVisibilityIcon(bool isVisible)
        {
            if (_visibilityIcon == null)
                return;

            _visibilityIcon.sprite = isVisible ? _eyeOnSprite : _eyeOffSprite;
            _visibilityIcon.color = Color.white;
        }

        private void ConfigureVisibilityToggleColors()
        {
            ColorBlock colors = _visibilityToggle.colors;
            // Normal is grey at 0.7, highlighted is 0.8 and pressed is white; selected matches
            // normal, so the toggle doesn't stay lit after a click.
            colors.normalColor = new Color(0.7f, 0.7f, 0.7f, 1.0f);
            colors.highlightedColor = new Color(0.8f, 0.8f, 0.8f, 1.0f);
            colors.pressedColor = Color.white;
            colors.selectedColor = colors.normalColor;
            _visibilityToggle.colors = colors;

            if (_visibilityIcon != null)
                _visibilityIcon.canvasRenderer.SetColor(colors.normalColor);
        }

        // Update the instance name field when the spark changes
        private void OnSparkPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only NameInstance changes are handled; other property changes are ignored.
            if (e.PropertyName == nameof(Spark.NameInstance))
            {
                int inputLimit = ValdeDor.Builder.Manager.SparkInstanceNameInputPolicy.GetCharacterLimit(SparkShown.NameInstance);
                // While the field is focused the limit can only grow. For example, a current limit
                // of 20 and a new-name limit of 12 keeps 20, so text being typed isn't cut short.
                InstanceInputField.characterLimit = InstanceInputField.isFocused
                    ? Math.Max(InstanceInputField.characterLimit, inputLimit)
                    : inputLimit;
                InstanceInputField.SetTextWithoutNotify(SparkShown.NameInstance);
            }
        }

        // Make this instance's spark the only selected one
        public void OnEntityClicked()
        {
            // Clearing first makes the click a single selection; the result of TryAddSelected is
            // not checked.
            Singleton<AssetCache>.Instance.SelectedSparks.Clear();
            SparkSelectionUtility.TryAddSelected(SparkShown);
        }
    }
}
