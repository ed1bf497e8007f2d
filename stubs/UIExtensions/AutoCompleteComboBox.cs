// Stand-in for the project's fork of Unity UI Extensions' AutoCompleteComboBox (UnityEngine.UI.Extensions):
// a text input with a list of options. Typing filters the options shown in the popup panel (one button per
// option, named after it); clicking one selects it. The text is valid while it names an option (ignoring
// case). Scene parts, set as serialized fields: _mainInput (TMP_InputField), _scrollPanel (the popup's
// RectTransform, shown while open), _itemsPanel (where option buttons go), _itemTemplate (an inactive
// GameObject with a Button and a TMP_Text, copied per option) and, optionally, _toggleButton (opens and
// closes the popup).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public class AutoCompleteComboBox : UIBehaviour
    {
        [Serializable]
        public class SelectionChangedEvent : UnityEvent<string, bool>
        {
        }

        [Serializable]
        public class SelectionTextChangedEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionValidityChangedEvent : UnityEvent<bool>
        {
        }

        [Serializable]
        public class ItemSelectedEvent : UnityEvent<string>
        {
        }

        public List<string> AvailableOptions = new List<string>();

        [SerializeField] private TMP_InputField _mainInput;
        [SerializeField] private RectTransform _scrollPanel;
        [SerializeField] private RectTransform _itemsPanel;
        [SerializeField] private GameObject _itemTemplate;
        [SerializeField] private Button _toggleButton;

        /// <summary>Horizontal room the popup's items need besides their text.</summary>
        public float PopupContentPadding;

        /// <summary>The text and whether it names an option, whenever the text changes.</summary>
        public SelectionChangedEvent OnSelectionChanged = new SelectionChangedEvent();
        /// <summary>The text as the user types it.</summary>
        public SelectionTextChangedEvent OnSelectionTextChanged = new SelectionTextChangedEvent();
        /// <summary>Whether the text names an option, when that changes.</summary>
        public SelectionValidityChangedEvent OnSelectionValidityChanged = new SelectionValidityChangedEvent();
        /// <summary>The option the user picked from the popup.</summary>
        public ItemSelectedEvent OnItemSelected = new ItemSelectedEvent();

        /// <summary>Raised with the input's and the popup's rects when the popup is laid out.</summary>
        public event Action<RectTransform, RectTransform> PopupLayout;
        /// <summary>Raised when the options change, so a measured popup size is stale.</summary>
        public event Action PopupLayoutInvalidated;
        /// <summary>Raised with true when the popup opens and false when it closes.</summary>
        public event Action<bool> PopupVisibilityChanged;

        private readonly Dictionary<string, RectTransform> _items = new Dictionary<string, RectTransform>(StringComparer.OrdinalIgnoreCase);
        private string _text = string.Empty;
        private bool _isValid;
        private bool _panelActive;

        public bool Initialized { get; private set; }

        public bool IsPanelActive => _panelActive;

        /// <summary>True while the popup's option buttons are being rebuilt.</summary>
        public bool IsRebuilding { get; private set; }

        /// <summary>True while the input has the focus or the popup is open.</summary>
        public bool IsSelected =>
            _panelActive || (_mainInput != null && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _mainInput.gameObject);

        /// <summary>The input's text; setting it notifies no one.</summary>
        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? string.Empty;
                if (_mainInput != null) _mainInput.SetTextWithoutNotify(_text);
                UpdateValidity(false);
            }
        }

        protected override void Awake()
        {
            base.Awake();
            Initialize();
        }

        private void Initialize()
        {
            if (Initialized) return;
            if (_mainInput != null)
            {
                _text = _mainInput.text ?? string.Empty;
                _mainInput.onValueChanged.AddListener(OnValueChanged);
            }
            if (_toggleButton != null) _toggleButton.onClick.AddListener(() => ToggleDropdownPanel());
            if (_itemTemplate != null) _itemTemplate.SetActive(false);
            if (_scrollPanel != null) _scrollPanel.gameObject.SetActive(false);
            _isValid = FindOption(_text) != null;
            Initialized = true;
            RebuildPanel(true);
        }

        public void SetAvailableOptions(IEnumerable<string> options)
        {
            AvailableOptions = options?.ToList() ?? new List<string>();
            OptionsChanged();
        }

        public void AddItem(IEnumerable<string> items)
        {
            AvailableOptions.AddRange(items);
            OptionsChanged();
        }

        public void ClearItems()
        {
            AvailableOptions.Clear();
            OptionsChanged();
        }

        /// <summary>Shows <paramref name="item"/> as the text (a programmatic choice: OnItemSelected is not raised).</summary>
        public void SetSelectedItem(string item)
        {
            _text = item ?? string.Empty;
            if (_mainInput != null) _mainInput.SetTextWithoutNotify(_text);
            UpdateValidity(true);
        }

        /// <summary>The option the text names (in the option's own case); false when it names none.</summary>
        public bool FetchValidOption(out string option)
        {
            option = FindOption(_text);
            return option != null;
        }

        /// <summary>The rect of the popup button for <paramref name="option"/>, while the popup lists it.</summary>
        public bool TryGetOptionRect(string option, out RectTransform rect)
        {
            rect = null;
            return option != null && _items.TryGetValue(option, out rect) && rect != null;
        }

        public void ToggleDropdownPanel()
        {
            SetPanelActive(!_panelActive);
        }

        /// <summary>Rebuilds the popup's buttons: the options that contain the text (all of them when it is empty or valid).</summary>
        public void RebuildPanel(bool force = false)
        {
            if (_itemsPanel == null || _itemTemplate == null) return;
            IsRebuilding = true;
            try
            {
                foreach (RectTransform item in _items.Values)
                    if (item != null) Destroy(item.gameObject);
                _items.Clear();

                foreach (string option in AvailableOptions.Where(Shows).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    GameObject item = Instantiate(_itemTemplate, _itemsPanel, false);
                    item.name = option;
                    item.SetActive(true);
                    TMP_Text label = item.GetComponentInChildren<TMP_Text>(true);
                    if (label != null) label.text = option;
                    Button button = item.GetComponent<Button>();
                    string picked = option;
                    if (button != null) button.onClick.AddListener(() => OnItemClicked(picked));
                    _items[option] = item.transform as RectTransform;
                }
            }
            finally
            {
                IsRebuilding = false;
            }
            if (_panelActive) Layout();
        }

        private bool Shows(string option) =>
            string.IsNullOrEmpty(_text) || _isValid || (option ?? string.Empty).IndexOf(_text, StringComparison.OrdinalIgnoreCase) >= 0;

        private void OptionsChanged()
        {
            PopupLayoutInvalidated?.Invoke();
            UpdateValidity(false);
            RebuildPanel(true);
        }

        private void OnValueChanged(string text)
        {
            _text = text ?? string.Empty;
            OnSelectionTextChanged.Invoke(_text);
            UpdateValidity(true);
            RebuildPanel();
            if (!_panelActive && _text.Length > 0) SetPanelActive(true);
        }

        private void OnItemClicked(string option)
        {
            _text = option;
            if (_mainInput != null) _mainInput.SetTextWithoutNotify(_text);
            SetPanelActive(false);
            UpdateValidity(true);
            OnItemSelected.Invoke(option);
        }

        private void UpdateValidity(bool raiseSelectionChanged)
        {
            bool valid = FindOption(_text) != null;
            bool changed = valid != _isValid;
            _isValid = valid;
            if (raiseSelectionChanged) OnSelectionChanged.Invoke(_text, valid);
            if (changed) OnSelectionValidityChanged.Invoke(valid);
        }

        private string FindOption(string text) =>
            string.IsNullOrEmpty(text) ? null : AvailableOptions.FirstOrDefault(option => string.Equals(option, text, StringComparison.OrdinalIgnoreCase));

        private void SetPanelActive(bool active)
        {
            if (_panelActive == active) return;
            _panelActive = active;
            if (_scrollPanel != null) _scrollPanel.gameObject.SetActive(active);
            if (active) Layout();
            PopupVisibilityChanged?.Invoke(active);
        }

        private void Layout()
        {
            if (_mainInput != null && _scrollPanel != null)
                PopupLayout?.Invoke(_mainInput.transform as RectTransform, _scrollPanel);
        }
    }
}
