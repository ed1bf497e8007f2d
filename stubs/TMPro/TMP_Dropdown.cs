// Stand-in for TMPro.TMP_Dropdown (TextMesh Pro is not available here): options, value, caption,
// onValueChanged, and the popup list built from the template as items (toggles) with a blocker behind
// it; the list's creation is overridable as in TMP.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        protected internal class DropdownItem : MonoBehaviour, IPointerEnterHandler, ICancelHandler
        {
            [SerializeField] TMP_Text m_Text;
            [SerializeField] Image m_Image;
            [SerializeField] RectTransform m_RectTransform;
            [SerializeField] Toggle m_Toggle;

            public TMP_Text text { get => m_Text; set => m_Text = value; }
            public Image image { get => m_Image; set => m_Image = value; }
            public RectTransform rectTransform { get => m_RectTransform; set => m_RectTransform = value; }
            public Toggle toggle { get => m_Toggle; set => m_Toggle = value; }

            public virtual void OnPointerEnter(PointerEventData eventData)
            {
                if (EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(gameObject);
            }

            public virtual void OnCancel(BaseEventData eventData)
            {
                TMP_Dropdown dropdown = GetComponentInParent<TMP_Dropdown>();
                if (dropdown)
                    dropdown.Hide();
            }
        }

        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            [SerializeField] Color m_Color = Color.white;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public OptionData(Sprite image)
            {
                this.image = image;
            }

            public OptionData(string text, Sprite image, Color color)
            {
                this.text = text;
                this.image = image;
                this.color = color;
            }

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public Color color { get => m_Color; set => m_Color = value; }
        }

        [Serializable]
        public class OptionDataList
        {
            [SerializeField] List<OptionData> m_Options = new List<OptionData>();

            public List<OptionData> options { get => m_Options; set => m_Options = value; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] TMP_Text m_ItemText;
        [SerializeField] Image m_ItemImage;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        /// <summary>
        /// The stub only stores this value. Show and Hide never read it, whereas TMP fades the
        /// list's alpha in and out over this time.
        /// </summary>
        [SerializeField] float m_AlphaFadeSpeed = 0.15f;

        [NonSerialized] GameObject m_Dropdown;
        [NonSerialized] GameObject m_Blocker;
        readonly List<DropdownItem> m_Items = new List<DropdownItem>();
        [NonSerialized] bool validTemplate;

        static readonly OptionData s_NoOptionData = new OptionData();

        protected TMP_Dropdown()
        {
        }

        public RectTransform template { get => m_Template; set => m_Template = value; }

        public TMP_Text captionText
        {
            get => m_CaptionText;
            set
            {
                m_CaptionText = value;
                RefreshShownValue();
            }
        }

        public Image captionImage
        {
            get => m_CaptionImage;
            set
            {
                m_CaptionImage = value;
                RefreshShownValue();
            }
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set
            {
                m_Placeholder = value;
                RefreshShownValue();
            }
        }

        public TMP_Text itemText
        {
            get => m_ItemText;
            set
            {
                m_ItemText = value;
                RefreshShownValue();
            }
        }

        public Image itemImage
        {
            get => m_ItemImage;
            set
            {
                m_ItemImage = value;
                RefreshShownValue();
            }
        }

        public List<OptionData> options
        {
            get => m_Options.options;
            set
            {
                m_Options.options = value;
                RefreshShownValue();
            }
        }

        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public float alphaFadeSpeed { get => m_AlphaFadeSpeed; set => m_AlphaFadeSpeed = value; }

        public int value
        {
            get => m_Value;
            set => SetValue(value);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        void SetValue(int value, bool sendCallback = true)
        {
            if (value == m_Value || options.Count == 0)
                return;
            m_Value = Mathf.Clamp(value, m_Placeholder ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Value);
        }

        public bool IsExpanded => m_Dropdown != null;

        protected override void Awake()
        {
            base.Awake();
            if (m_CaptionImage)
                m_CaptionImage.enabled = m_CaptionImage.sprite != null && m_CaptionImage.color.a > 0f;
            if (m_Template)
                m_Template.gameObject.SetActive(false);
        }

        protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        protected override void OnDisable()
        {
            ImmediateDestroyDropdownList();
            if (m_Blocker != null)
                DestroyBlocker(m_Blocker);
            m_Blocker = null;
            base.OnDisable();
        }

        /// <summary>Shows the chosen option (or the placeholder) in the caption.</summary>
        public void RefreshShownValue()
        {
            OptionData data = s_NoOptionData;
            if (options.Count > 0 && m_Value >= 0)
                data = options[Mathf.Clamp(m_Value, 0, options.Count - 1)];
            if (m_CaptionText)
                m_CaptionText.text = data != null && data.text != null ? data.text : "";
            // The stub only swaps the sprite and never turns the caption image on or off here, so
            // its enabled state stays as Awake set it. TMP enables the caption image in this step
            // exactly when the sprite is not null.
            if (m_CaptionImage)
                m_CaptionImage.sprite = data?.image;
            if (m_Placeholder)
                m_Placeholder.enabled = options.Count == 0 || m_Value == -1;
        }

        public void AddOptions(List<OptionData> options)
        {
            this.options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string o in options)
                this.options.Add(new OptionData(o));
            RefreshShownValue();
        }

        public void AddOptions(List<Sprite> options)
        {
            foreach (Sprite o in options)
                this.options.Add(new OptionData(o));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = m_Placeholder ? -1 : 0;
            RefreshShownValue();
        }

        /// <summary>Readies the template: its item toggle gets a DropdownItem, the template its own canvas.</summary>
        void SetupTemplate()
        {
            validTemplate = false;
            if (!m_Template)
            {
                Debug.LogError("The dropdown template is not assigned. The template needs to be assigned and must have a child GameObject with a Toggle component serving as the item.", this);
                return;
            }

            GameObject templateGo = m_Template.gameObject;
            templateGo.SetActive(true);
            Toggle itemToggle = m_Template.GetComponentInChildren<Toggle>();
            validTemplate = true;
            if (!itemToggle || itemToggle.transform == template)
            {
                validTemplate = false;
                Debug.LogError("The dropdown template is not valid. The template must have a child GameObject with a Toggle component serving as the item.", template);
            }
            else if (!(itemToggle.transform.parent is RectTransform))
            {
                validTemplate = false;
                Debug.LogError("The dropdown template is not valid. The child GameObject with a Toggle component (the item) must have a RectTransform on its parent.", template);
            }
            else if (itemText != null && !itemText.transform.IsChildOf(itemToggle.transform))
            {
                validTemplate = false;
                Debug.LogError("The dropdown template is not valid. The Item Text must be on the item GameObject or children of it.", template);
            }

            if (!validTemplate)
            {
                templateGo.SetActive(false);
                return;
            }

            DropdownItem item = itemToggle.gameObject.GetComponent<DropdownItem>() ?? itemToggle.gameObject.AddComponent<DropdownItem>();
            item.text = m_ItemText;
            item.image = m_ItemImage;
            item.toggle = itemToggle;
            item.rectTransform = (RectTransform)itemToggle.transform;
            if (templateGo.GetComponent<Canvas>() == null)
            {
                Canvas popupCanvas = templateGo.AddComponent<Canvas>();
                popupCanvas.overrideSorting = true;
                popupCanvas.sortingOrder = 30000;
            }

            if (templateGo.GetComponent<GraphicRaycaster>() == null)
                templateGo.AddComponent<GraphicRaycaster>();
            if (templateGo.GetComponent<CanvasGroup>() == null)
                templateGo.AddComponent<CanvasGroup>();
            templateGo.SetActive(false);
            validTemplate = true;
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();

        public virtual void OnSubmit(BaseEventData eventData) => Show();

        public virtual void OnCancel(BaseEventData eventData) => Hide();

        /// <summary>Opens the list: one item per option under the template's item, the current one on.</summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null)
                return;
            Canvas rootCanvas = null;
            foreach (Canvas c in GetComponentsInParent<Canvas>())
            {
                if (c.isRootCanvas)
                    rootCanvas = c;
            }

            if (rootCanvas == null)
                return;
            if (!validTemplate)
            {
                SetupTemplate();
                if (!validTemplate)
                    return;
            }

            m_Template.gameObject.SetActive(true);
            m_Dropdown = CreateDropdownList(m_Template.gameObject);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
            var dropdownRect = (RectTransform)m_Dropdown.transform;
            if (dropdownRect.parent != m_Template.parent)
                dropdownRect.SetParent(m_Template.parent, false);

            DropdownItem itemTemplate = m_Dropdown.GetComponentInChildren<DropdownItem>();
            var content = (RectTransform)itemTemplate.rectTransform.parent;
            itemTemplate.gameObject.SetActive(true);
            float itemHeight = itemTemplate.rectTransform.rect.height;
            Vector2 start = itemTemplate.rectTransform.anchoredPosition;
            m_Items.Clear();
            for (int i = 0; i < options.Count; ++i)
            {
                OptionData data = options[i];
                DropdownItem item = AddItem(data, m_Value == i, itemTemplate, m_Items);
                if (item == null)
                    continue;
                item.rectTransform.anchoredPosition = start - new Vector2(0f, itemHeight * i);
                item.toggle.isOn = m_Value == i;
                item.toggle.onValueChanged.AddListener(x => OnSelectItem(item.toggle));
                if (item.toggle.isOn)
                    item.toggle.Select();
            }

            // Unlike TMP, the stub never moves or flips the list to keep it inside the root
            // canvas. It also sets no explicit navigation between the item toggles, so the list
            // stays where the template sits.
            content.sizeDelta = new Vector2(content.sizeDelta.x, content.sizeDelta.y + itemHeight * (m_Items.Count - 1));
            itemTemplate.gameObject.SetActive(false);
            m_Template.gameObject.SetActive(false);
            m_Blocker = CreateBlocker(rootCanvas);
        }

        DropdownItem AddItem(OptionData data, bool selected, DropdownItem itemTemplate, List<DropdownItem> items)
        {
            DropdownItem item = CreateItem(itemTemplate);
            item.rectTransform.SetParent(itemTemplate.rectTransform.parent, false);
            item.gameObject.SetActive(true);
            item.gameObject.name = "Item " + items.Count + (data.text != null ? ": " + data.text : "");
            if (item.toggle != null)
                item.toggle.isOn = false;
            if (item.text)
                item.text.text = data.text;
            if (item.image)
            {
                item.image.sprite = data.image;
                item.image.enabled = item.image.sprite != null;
            }

            items.Add(item);
            return item;
        }

        /// <summary>A full-screen object behind the list: a click on it closes the list.</summary>
        protected virtual GameObject CreateBlocker(Canvas rootCanvas)
        {
            var blocker = new GameObject("Blocker", typeof(RectTransform));
            var blockerRect = (RectTransform)blocker.transform;
            blockerRect.SetParent(rootCanvas.transform, false);
            blockerRect.anchorMin = Vector3.zero;
            blockerRect.anchorMax = Vector3.one;
            blockerRect.sizeDelta = Vector2.zero;
            Canvas blockerCanvas = blocker.AddComponent<Canvas>();
            blockerCanvas.overrideSorting = true;
            Canvas dropdownCanvas = m_Dropdown.GetComponent<Canvas>();
            blockerCanvas.sortingLayerID = dropdownCanvas != null ? dropdownCanvas.sortingLayerID : 0;
            blockerCanvas.sortingOrder = (dropdownCanvas != null ? dropdownCanvas.sortingOrder : 30000) - 1;
            blocker.AddComponent<GraphicRaycaster>();
            Image blockerImage = blocker.AddComponent<Image>();
            blockerImage.color = Color.clear;
            Button blockerButton = blocker.AddComponent<Button>();
            blockerButton.onClick.AddListener(Hide);
            return blocker;
        }

        protected virtual void DestroyBlocker(GameObject blocker) => Destroy(blocker);

        protected virtual GameObject CreateDropdownList(GameObject template) => Instantiate(template);

        protected virtual void DestroyDropdownList(GameObject dropdownList) => Destroy(dropdownList);

        protected virtual DropdownItem CreateItem(DropdownItem itemTemplate) => Instantiate(itemTemplate);

        protected virtual void DestroyItem(DropdownItem item)
        {
        }

        /// <summary>Closes the list (at once: no fade) and selects the dropdown again.</summary>
        public void Hide()
        {
            if (m_Dropdown != null)
                ImmediateDestroyDropdownList();
            if (m_Blocker != null)
                DestroyBlocker(m_Blocker);
            m_Blocker = null;
            Select();
        }

        void ImmediateDestroyDropdownList()
        {
            foreach (DropdownItem item in m_Items)
            {
                if (item != null)
                    DestroyItem(item);
            }

            m_Items.Clear();
            if (m_Dropdown != null)
                DestroyDropdownList(m_Dropdown);
            m_Dropdown = null;
        }

        void OnSelectItem(Toggle toggle)
        {
            if (!toggle.isOn)
                toggle.SetIsOnWithoutNotify(true);
            int selectedIndex = m_Items.FindIndex(item => item != null && item.toggle == toggle);
            if (selectedIndex < 0)
                return;
            value = selectedIndex;
            Hide();
        }

        /// <summary>The items of the open list, for the device to pick from.</summary>
        internal IReadOnlyList<DropdownItem> Items => m_Items;

        internal override string DeviceText
        {
            get
            {
                if (!isActiveAndEnabled)
                    return null;
                string shown = m_Value >= 0 && m_Value < options.Count ? options[m_Value].text : "";
                return $"[dropdown {m_Value} {TextMeasure.Quote(shown)}" + (IsInteractable() ? "]" : " disabled]");
            }
        }
    }
}
