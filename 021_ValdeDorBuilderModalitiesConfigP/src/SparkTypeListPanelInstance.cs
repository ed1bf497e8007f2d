/*
 * Drives one row of a spark list, showing a type label, an editable instance name, an icon, a
 * selection outline, a visibility toggle and a close button. Awake wires the input and toggle
 * listeners and makes sure an outline exists. Setup then binds the row to one object, and a row
 * can be rebound to another object later. Name edits and visibility flips go through
 * ModifyValueCommand and UndoManager, so each can be undone. The visibility trait's change event
 * flows back into the toggle without renotifying, and _lastSavedText stops an unchanged name from
 * being recorded.
 */
using System;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Builder.Manager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.ConfigPanel
{
    public class SparkTypeListPanelInstance : MonoBehaviour
    {
        [SerializeField] protected TMP_Text nameLabel;
        [SerializeField] protected TMP_InputField nameInput;
        [SerializeField] protected Image iconImage;
        [SerializeField] protected Button closeButton;

        /// <summary>
        /// Replaced on every Setup; OnClick passes SparkShown, which is null when the bound object
        /// is not a Spark.
        /// </summary>
        protected event Action<object> OnClickCallback;
        public event Action<object> OnCloseCallback;

        public string Name => nameLabel.text;

        public Sprite Icon { get => iconImage.sprite; set => iconImage.sprite = value; }

        public Spark SparkShown { get; protected set; }
        [SerializeField] protected Image Outline;
        [SerializeField] private Toggle _visibilityToggle;
        [SerializeField] private Sprite _eyeOnSprite;
        [SerializeField] private Sprite _eyeOffSprite;
        /// <summary>
        /// The name last written into the field by SetName or the command setter;
        /// UpdateNameInstance records nothing while the text still equals it.
        /// </summary>
        private string _lastSavedText;
        /// <summary>
        /// Runtime type name of the object given to Setup, used in the undo label, e.g. "Edit
        /// Symbol Name" for a Symbol.
        /// </summary>
        private string _sparkTypeName;
        private TraitVisible _visibilityTrait;
        private Image _visibilityIcon;


        private void Awake()
        {
            nameInput.onValueChanged.AddListener(UpdateNameInstance);
            nameInput.onSelect.AddListener(OnNameSelected);
            nameInput.onEndEdit.AddListener(OnNameEditEnded);

            InitializeVisibilityToggle();
            
            EnsureOutline();
            // Hidden until Setup decides whether the bound spark is selected.
            SetOutlineActive(false);
        }

        private void OnDestroy()
        {
            nameInput.onSelect.RemoveListener(OnNameSelected);
            nameInput.onEndEdit.RemoveListener(OnNameEditEnded);
            if (_visibilityToggle != null)
            {
                _visibilityToggle.onValueChanged.RemoveListener(OnVisibilityToggleChanged);
            }
            UnbindVisibilityTrait();
        }

        public virtual void Setup(object obj, Action<object> callback = null)
        {
            // Unbinding first keeps a reused row from still reacting to the previous spark's
            // visibility changes.
            UnbindVisibilityTrait();
            OnClickCallback = callback;
            SparkShown = obj as Spark;
            _sparkTypeName = obj.GetType().Name;
            // The outline shows only for a spark found in AssetCache's SelectedSparks.
            SetOutlineActive(SparkShown != null && AssetCache.Instance.SelectedSparks.Contains(SparkShown));

            if (_visibilityToggle != null)
            {
                // A null trait leaves the toggle disabled and showing the off state.
                BindVisibilityTrait(SparkShown?.GetTrait<TraitVisible>());
            }

            // closeButton is set on every setup, so a reused row reflects the current spark.
            closeButton.interactable = SparkShown.IsDeletable;
        }

        /// <summary>
        /// With no toggle assigned, nothing is wired and the visibility code stays idle.
        /// </summary>
        private void InitializeVisibilityToggle()
        {
            if (_visibilityToggle == null)
            {
                return;
            }

            _visibilityToggle.onValueChanged.AddListener(OnVisibilityToggleChanged);
            _visibilityIcon = _visibilityToggle.targetGraphic as Image;
            if (_visibilityIcon != null)
            {
                _visibilityIcon.color = Color.white;
            }
            ConfigureVisibilityToggleColors();
        }

        private void BindVisibilityTrait(TraitVisible visibilityTrait)
        {
            _visibilityTrait = visibilityTrait;
            _visibilityToggle.interactable = _visibilityTrait != null;
            if (_visibilityTrait == null)
            {
                UpdateVisibilityToggle(false);
                return;
            }

            // Subscribing lets changes made elsewhere, including undo, update this toggle.
            _visibilityTrait.OnValueChanged += OnVisibilityTraitChanged;
            UpdateVisibilityToggle(_visibilityTrait.Value);
        }

        private void UnbindVisibilityTrait()
        {
            if (_visibilityTrait == null)
            {
                return;
            }

            _visibilityTrait.OnValueChanged -= OnVisibilityTraitChanged;
            _visibilityTrait = null;
        }

        private void OnVisibilityToggleChanged(bool isVisible)
        {
            // No trait, or a value that already matches, only refreshes the icon, so no empty undo
            // step is recorded.
            if (_visibilityTrait == null || _visibilityTrait.Value == isVisible)
            {
                UpdateVisibilityIcon(isVisible);
                return;
            }

            // The local copy keeps the command aimed at this trait after the row is rebound and
            // _visibilityTrait is cleared.
            var visibilityTrait = _visibilityTrait;
            var command = new ModifyValueCommand<bool>(
                visibilityTrait.Value,
                isVisible,
                value => visibilityTrait.Value = value);

            command.Do();
            UndoManager.RecordChange($"Modify {visibilityTrait.Label}", command);
        }

        private void OnVisibilityTraitChanged(Trait<bool>.OnValueChangedStruct value)
        {
            UpdateVisibilityToggle(value.NewValue);
        }

        private void UpdateVisibilityToggle(bool isVisible)
        {
            // Setting without notify keeps OnVisibilityToggleChanged from running again and
            // recording a second command.
            _visibilityToggle.SetIsOnWithoutNotify(isVisible);
            UpdateVisibilityIcon(isVisible);
        }

        private void UpdateVisibilityIcon(bool isVisible)
        {
            if (_visibilityIcon == null)
            {
                return;
            }

            _visibilityIcon.sprite = isVisible ? _eyeOnSprite : _eyeOffSprite;
            _visibilityIcon.color = Color.white;
        }

        private void ConfigureVisibilityToggleColors()
        {
            // ColorBlock is a struct, so the edited copy must be assigned back to take effect.
            ColorBlock colors = _visibilityToggle.colors;
            colors.normalColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            colors.highlightedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.pressedColor = Color.white;
            colors.selectedColor = colors.normalColor;
            _visibilityToggle.colors = colors;

            if (_visibilityIcon != null)
            {
                // Applies the normal tint to the icon at once instead of waiting for a transition.
                _visibilityIcon.canvasRenderer.SetColor(colors.normalColor);
            }
        }

        public void SetName(string displayName, string instanceName)
        {
            nameLabel.text = displayName;
            int nameCharacterLimit = SparkInstanceNameInputPolicy.GetCharacterLimit(instanceName);
            // While the field is focused the limit only grows, e.g. a current limit of 20 and a
            // policy limit of 12 stays 20, so text being typed is not cut; unfocused it takes the
            // policy value.
            nameInput.characterLimit = nameInput.isFocused
                ? Math.Max(nameInput.characterLimit, nameCharacterLimit)
                : nameCharacterLimit;
            // Without notify, UpdateNameInstance does not fire, so pushing a name in records no
            // undo step.
            nameInput.SetTextWithoutNotify(instanceName);
            _lastSavedText = instanceName;
        }

        private void OnNameSelected(string text)
        {
            if (SparkShown != null)
            {
                // Selecting the field recomputes the limit from the spark's stored name, resetting
                // any limit widened earlier.
                nameInput.characterLimit = SparkInstanceNameInputPolicy.GetCharacterLimit(SparkShown.NameInstance);
            }
        }

        private void OnNameEditEnded(string text)
        {
            if (SparkShown != null)
            {
                // Ending the edit resets the limit the same way, from the stored name.
                nameInput.characterLimit = SparkInstanceNameInputPolicy.GetCharacterLimit(SparkShown.NameInstance);
            }
        }

        public void SetOutlineActive(bool isActive)
        {
            if (Outline != null)
            {
                Outline.gameObject.SetActive(isActive);
            }
        }

        /// <summary>
        /// Uses the serialized reference, then any child Image named "Outline" (inactive ones
        /// included), and only then builds one.
        /// </summary>
        private void EnsureOutline()
        {
            if (Outline != null)
            {
                return;
            }

            Outline = GetComponentsInChildren<Image>(true)
                .FirstOrDefault(image => image.gameObject.name == "Outline");
            if (Outline != null)
            {
                return;
            }

            GameObject outlineObject = new GameObject(
                "Outline",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            outlineObject.transform.SetParent(transform, false);
            // As first sibling it draws behind the row's other children.
            outlineObject.transform.SetAsFirstSibling();

            RectTransform rectTransform = outlineObject.GetComponent<RectTransform>();
            // Anchors spanning 0 to 1 with a zero sizeDelta stretch the outline over the whole
            // row.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = Vector2.zero;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);

            Outline = outlineObject.GetComponent<Image>();
            Outline.color = new Color(0.09019608f, 0.6f, 1f, 1f);
            Outline.type = Image.Type.Sliced;
            // Not a raycast target, so clicks reach the row beneath it.
            Outline.raycastTarget = false;
        }

        public void OnClick()
        {
            OnClickCallback?.Invoke(SparkShown);
        }

        public void OnCloseTriggered()
        {
            OnCloseCallback?.Invoke(SparkShown);
        }

        /// <summary>
        /// Runs on every value change, so each keystroke that differs from _lastSavedText becomes
        /// its own undo step.
        /// </summary>
        private void UpdateNameInstance(string text)
        {
            if (_lastSavedText == text)
            {
                return;
            }
            

            // Captured so that undo or redo after a rebind still renames this spark rather than
            // whichever one the row shows then.
            var spark = SparkShown;
            string oldName = spark.NameInstance;
            string newName = nameInput.text;
            // The same setter serves Do, Undo and Redo, so the input field, limit and
            // _lastSavedText follow the stored name in each direction while this row still
            // shows that spark.
            ICommand command = new ModifyValueCommand<string>(oldName, newName, name =>
            {
                spark.NameInstance = name;
                if (SparkShown != spark)
                {
                    return;
                }
                int nameCharacterLimit = SparkInstanceNameInputPolicy.GetCharacterLimit(name);
                nameInput.characterLimit = nameInput.isFocused
                    ? Math.Max(nameInput.characterLimit, nameCharacterLimit)
                    : nameCharacterLimit;
                nameInput.SetTextWithoutNotify(name);
                _lastSavedText = name;
            });

            command.Do();
            UndoManager.RecordChange($"Edit {_sparkTypeName} Name", command);
        }
    }
}
