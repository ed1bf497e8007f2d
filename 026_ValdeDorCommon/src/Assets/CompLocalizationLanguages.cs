/*
 * Builds and keeps up a vertical stack of language-selection buttons under this component's
 * transform in a Unity UI. Initialize must run first. It creates a stretched "Button Parent" with
 * a VerticalLayoutGroup and stores the colors and spacing that GenerateLanguages then uses for
 * every new button. Each generated button raises OnLanguageChanged with its own language code when
 * clicked. The color and spacing setters update the stored values and restyle the buttons that
 * already exist, so later generations pick up the new values too.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Button = UnityEngine.UI.Button;

namespace ValdeDor.Common.Assets
{
    // Language Button Parent Component
    public class CompLocalizationLanguages : MonoBehaviour
    {
        // Events
        public Action<string> OnLanguageChanged;

        // Members
        private readonly List<Button> _languageButtons = new List<Button>();
        /// <summary>
        /// Created only by Initialize. GenerateButton and SetButtonSpacing dereference it, so
        /// calling either before Initialize fails with a null reference.
        /// </summary>
        private RectTransform _buttonParent;
        private Color _buttonColor;
        private Color _textColor;
        private float _buttonSpacing;

        // Initialize
        public void Initialize(float spacing, Color textColor, Color backgroundColor)
        {
            // Initialize member variables
            _buttonColor = backgroundColor;
            _textColor = textColor;
            _buttonSpacing = spacing;

            // Initialize button parent
            GameObject parentObject = new GameObject("Button Parent");
            _buttonParent = parentObject.GetOrAddComponent<RectTransform>();
            // SetParent keeps the world pose by default, so position, rotation and scale are reset
            // afterwards. The local assignments come last and override the world-space ones, which
            // leaves the parent at this object's origin.
            _buttonParent.SetParent(transform);
            _buttonParent.position = Vector3.zero;
            _buttonParent.localPosition = Vector3.zero;
            _buttonParent.rotation = Quaternion.identity;
            _buttonParent.localRotation = Quaternion.identity;
            _buttonParent.localScale = Vector3.one;
            VerticalLayoutGroup layoutGroup = _buttonParent.gameObject.AddComponent<VerticalLayoutGroup>();
            // The group sizes children from their LayoutElement values instead of forcing
            // expansion, so the flexible weights set in GenerateButton decide how the height is
            // shared.
            layoutGroup.childControlHeight = true;
            layoutGroup.childControlWidth = true;
            layoutGroup.childForceExpandHeight = false;
            layoutGroup.childForceExpandWidth = false;
            layoutGroup.spacing = _buttonSpacing;

            // Fill parent
            _buttonParent.anchorMin = Vector2.zero;
            _buttonParent.anchorMax = Vector2.one;
            _buttonParent.offsetMin = Vector2.zero;
            _buttonParent.offsetMax = Vector2.zero;
            _buttonParent.pivot = new Vector2(0.5f, 0.5f);
        }

        // Generate Languages
        public void GenerateLanguages((string language, string languageCode)[] languages)
        {
            // Clear previous buttons
            ClearButtons();

            // Generate buttons for each language in reverse order
            for (int i = languages.Length - 1; i >= 0; i--)
            {
                (string language, string languageCode) = languages[i];
                GenerateButton(language, languageCode);
            }
        }

        // Generate Button
        private void GenerateButton(string language, string languageCode)
        {
            // Create button object
            GameObject buttonObject = new GameObject($"Language Button {language}");
            buttonObject.transform.SetParent(_buttonParent);
            buttonObject.transform.position = Vector3.zero;
            buttonObject.transform.localPosition = Vector3.zero;
            buttonObject.transform.rotation = Quaternion.identity;
            buttonObject.transform.localRotation = Quaternion.identity;
            buttonObject.transform.localScale = Vector3.one;

            // Create button image
            Image buttonImage = buttonObject.AddComponent<Image>();
            buttonImage.color = _buttonColor;

            // Create button component
            Button button = buttonObject.AddComponent<Button>();
            // The lambda captures this call's languageCode, so each button reports its own code.
            // The event field is read at click time, so subscribers added after generation are
            // still reached.
            button.onClick.AddListener(() => OnLanguageChanged?.Invoke(languageCode));
            button.targetGraphic = buttonImage;

            // Create text object
            GameObject textObject = new GameObject("Text");
            textObject.transform.SetParent(buttonObject.transform);
            textObject.transform.position = Vector3.zero;
            textObject.transform.localPosition = Vector3.zero;
            textObject.transform.rotation = Quaternion.identity;
            textObject.transform.localRotation = Quaternion.identity;
            textObject.transform.localScale = Vector3.one;

            // Create text component
            TextMeshProUGUI textComponent = textObject.AddComponent<TextMeshProUGUI>();
            textComponent.horizontalAlignment = HorizontalAlignmentOptions.Center;
            textComponent.verticalAlignment = VerticalAlignmentOptions.Middle;
            textComponent.text = language;
            textComponent.color = _textColor;
            // TextMeshProUGUI is a UI graphic, so adding it gives the object a RectTransform,
            // which this lookup returns.
            RectTransform rectTransform = textComponent.gameObject.GetComponent<RectTransform>();

            // Fill parent
            rectTransform.anchorMax = Vector2.one;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);

            // Every button gets the same flexible weight of 1, so the vertical group splits the
            // parent's spare space evenly between them.
            LayoutElement layoutElement = button.gameObject.AddComponent<LayoutElement>();
            layoutElement.flexibleHeight = 1;
            layoutElement.flexibleWidth = 1;

            // Add button to list
            _languageButtons.Add(button);
        }

        // Clear Buttons
        private void ClearButtons()
        {
            foreach (Button button in _languageButtons)
            {
                // Unity defers Destroy to the end of the frame, so the old buttons stay children
                // of the parent until then.
                Destroy(button.gameObject);
            }

            // Emptying the list keeps the setters from touching destroyed buttons.
            _languageButtons.Clear();
        }

        // SetButtonColor
        public void SetButtonColor(Color32 color)
        {
            // The stored value is also used for buttons generated later. Color32 converts
            // implicitly to Color.
            _buttonColor = color;

            foreach (Button button in _languageButtons)
            {
                button.GetComponent<Image>().color = _buttonColor;
            }
        }

        // SetTextColor
        public void SetTextColor(Color32 color)
        {
            _textColor = color;

            foreach (Button button in _languageButtons)
            {
                // Only buttons currently in the list are restyled. New ones read _textColor when
                // they are built.
                button.GetCandidateComponentInChildren<TMP_Text>().color = _textColor;
            }
        }
        
        // SetButtonSpacing
        public void SetButtonSpacing(float spacing)
        {
            // Only the layout group's spacing changes. This needs Initialize to have created
            // _buttonParent.
            _buttonSpacing = spacing;
            _buttonParent.GetComponent<VerticalLayoutGroup>().spacing = _buttonSpacing;
        }
    }
}
