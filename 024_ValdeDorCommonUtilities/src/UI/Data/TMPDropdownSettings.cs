/*
 * Captures a TMP_Dropdown's child references and options as plain data and reapplies them to a
 * dropdown later. Save turns each referenced object into a path relative to the dropdown and
 * copies the selected index and option texts. Load resolves those paths with Transform.Find under
 * the target dropdown, then rebuilds the options before restoring the index. References come back
 * only where the same hierarchy exists under the loading dropdown.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="TMP_Dropdown"/> component.
    /// </summary>
    public class TMPDropdownSettings : IComponentSettings
    {
        public Type Type => typeof(TMP_Dropdown);

        public void Save(UnityEngine.Component component)
        {
            var dropdown = component as TMP_Dropdown;

            // A reference is stored only when it is set; a null one leaves its path field
            // unchanged.
            if (dropdown.template != null)
            {
                TemplatePath = FetchObjectPath(component.transform, dropdown.template);
            }

            if (dropdown.targetGraphic != null)
            {
                TargetGraphicPath = FetchObjectPath(component.transform, dropdown.targetGraphic.transform);
            }

            if (dropdown.captionText != null)
            {
                CaptionTextPath = FetchObjectPath(component.transform, dropdown.captionText.transform);
            }

            if (dropdown.captionImage != null)
            {
                CaptionImagePath = FetchObjectPath(component.transform, dropdown.captionImage.transform);
            }

            if (dropdown.placeholder != null)
            {
                PlaceholderPath = FetchObjectPath(component.transform, dropdown.placeholder.transform);
            }

            if (dropdown.itemText != null)
            {
                ItemTextPath = FetchObjectPath(component.transform, dropdown.itemText.transform);
            }

            if (dropdown.itemImage != null)
            {
                ItemImagePath = FetchObjectPath(component.transform, dropdown.itemImage.transform);
            }

            DefaultValue = dropdown.value;

            // Only option texts are kept, so Load recreates each option from its text alone and
            // any option image is not restored.
            Options = dropdown.options.Select(x => x.text).ToArray();
        }

        public void Load(UnityEngine.Component component)
        {
            var dropdown = component as TMP_Dropdown;

            // The cast yields null for any other component type, so a mismatch is logged and the
            // component is left unchanged.
            if (dropdown == null)
            {
                Debug.LogError($"Could not deserialize {component} as {this.Type}");
                return;
            }

            // An empty path means nothing was found under the dropdown at save time, so the
            // dropdown keeps its current reference.
            if (string.IsNullOrEmpty(TemplatePath) == false)
            {
                dropdown.template = component.transform.Find(TemplatePath) as RectTransform;
            }

            if (string.IsNullOrEmpty(TargetGraphicPath) == false)
            {
                // Find returns null when the path no longer exists here, which leaves the
                // reference null.
                dropdown.targetGraphic = component.transform.Find(TargetGraphicPath)?.GetComponent<Graphic>();
            }

            if (string.IsNullOrEmpty(CaptionTextPath) == false)
            {
                dropdown.captionText = component.transform.Find(CaptionTextPath)?.GetComponent<TextMeshProUGUI>();
            }

            if (string.IsNullOrEmpty(CaptionImagePath) == false)
            {
                dropdown.captionImage = component.transform.Find(CaptionImagePath)?.GetComponent<Image>();
            }

            if (string.IsNullOrEmpty(PlaceholderPath) == false)
            {
                dropdown.placeholder = component.transform.Find(PlaceholderPath)?.GetComponent<Graphic>();
            }

            if (string.IsNullOrEmpty(ItemTextPath) == false)
            {
                dropdown.itemText = component.transform.Find(ItemTextPath)?.GetComponent<TextMeshProUGUI>();
            }

            if (string.IsNullOrEmpty(ItemImagePath) == false)
            {
                dropdown.itemImage = component.transform.Find(ItemImagePath)?.GetComponent<Image>();
            }

            // Options are replaced before value is set so the stored index refers to the rebuilt
            // list; for example DefaultValue 2 with three stored texts selects the third.
            dropdown.options = Options.Select(x => new TMP_Dropdown.OptionData(x)).ToList();

            dropdown.value = DefaultValue;
        }

        private string FetchObjectPath(Transform component, Transform childToFind)
        {
            if (component == null || childToFind == null)
                return "";

            // The out string becomes the path only when EnsureObjectIsChild returns true;
            // otherwise the empty string tells Load there is nothing to restore.
            if (UnityUtilities.EnsureObjectIsChild(childToFind, component, out string templateType, false))
            {
                return templateType;
            }
            else
            {
                return "";
            }
        }

        // intentionally do not store 'template' RectTransform value as it is contained as child component somewhere within this component and will be serialized regardless 

        // these are serialized as paths to child components

        public string TemplatePath;
        public string TargetGraphicPath;
        public string CaptionTextPath;
        public string CaptionImagePath;
        public string PlaceholderPath;
        public string ItemTextPath;
        public string ItemImagePath;

        /// <summary>
        /// Index into Options of the selection at save time.
        /// </summary>
        public int DefaultValue;

        public string[] Options;
    }
}
