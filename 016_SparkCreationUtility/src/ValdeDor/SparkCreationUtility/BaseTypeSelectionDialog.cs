/*
 * Modal-dialog form of the template grid: it lists built-in templates from TemplateDataSO, drills
 * into subtypes with a back button, and on a final pick opens the template through TemplateManager
 * and closes itself. A choice in the linked type dropdown is handed to SparkifyDialog's
 * OnSparkTypeLoaded and also closes the dialog. Start restores the "do not show" toggle from
 * PlayerPrefs before building the first grid. Each change of that toggle is saved back at once.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.SparkCreationUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValdeDor.SparkCreationUtility
{
    public class BaseTypeSelectionDialog : ModalDialog
    {
        [Header("<BaseTypeSelectionDialog> Fields")]
        [SerializeField] private BuiltInTemplateButton _buttonTypePrefab;
        [SerializeField] private Transform _parentButtons; //Contains the buttons for every available type in the user dialog, used as a parent for the buttons.
        [SerializeField] private Button _buttonBackGameObject;
        [SerializeField] private Toggle _toggleDoNotShow;
        [SerializeField] DropdownSparkTypeSelection dropdownSparkTypeSelection;

        /// <summary>
        /// PlayerPrefs key for the do-not-show toggle, stored as 1 for on and 0 for off.
        /// </summary>
        public const string PREFSKEY_TOGGLE_STATE = "BaseTypeSelectionDialog_DoNotShowOnStart";

        private void Awake()
        {
            // The dialog closes after a dropdown choice even when OnSparkTypeLoaded has no
            // handler, since the null-conditional call just skips it.
            dropdownSparkTypeSelection.OnTypeChosen += (type) =>
            {
                SparkifyDialog.Instance.OnSparkTypeLoaded?.Invoke(type);
                CloseDialog();
            };
        }

        private void Start()
        {
            InitToggleDoNotShow();
            ShowTemplatesInGrid();
        }

        public void ShowTemplatesInGrid(string templateParentName = null)
        {
            ClearTemplatesGrid(); // Clear any existing tiles

            if (templateParentName != null)
            {
                var typeTemplate = TemplateDataSO.Instance.GetTemplate(templateParentName);
                // Create Back button 
                Button buttonBack = Instantiate(_buttonBackGameObject, _parentButtons);
                buttonBack.onClick.AddListener(delegate { ShowTemplatesInGrid(TemplateDataSO.Instance.GetParentTemplateName(typeTemplate.TemplateName)); });
                // The back button and every tile are activated explicitly, so the grid shows even
                // if the prefabs are stored inactive.
                buttonBack.gameObject.SetActive(true);

                //Instantiate prefab for the given template
                var buttonType = Instantiate(_buttonTypePrefab, _parentButtons);
                buttonType.Init(typeTemplate.TemplateName, typeTemplate.Description, typeTemplate.SparkBaseType, false, OnTypeClick);
                buttonType.gameObject.SetActive(true);
                
                foreach (var subtype in typeTemplate.Subtypes)
                {
                    var tile = Instantiate(_buttonTypePrefab, _parentButtons);
                    tile.Init(subtype.TemplateName, subtype.Description, subtype.SparkBaseType,
                        subtype.Subtypes != null && subtype.Subtypes.Count > 0,
                        subtype.Subtypes?.Count > 0 ? OnShowSubTypesClick : OnTypeClick);
                    tile.gameObject.SetActive(true);
                }
                return;
            }

            foreach (var template in TemplateDataSO.Instance.GetTemplates())
            {
                var tile = Instantiate(_buttonTypePrefab, _parentButtons);
                tile.Init(template.TemplateName, template.Description, template.SparkBaseType,
                    template.Subtypes != null && template.Subtypes.Count > 0,
                    template.Subtypes?.Count > 0 ? OnShowSubTypesClick : OnTypeClick);
                tile.gameObject.SetActive(true);
            }
        }

        private void OnShowSubTypesClick(string templateName, Type baseTypeName = null)
        {
            ShowTemplatesInGrid(templateName);
        }

        private void OnTypeClick(string templateName, Type baseTypeName)
        {
            // The final argument marks the template as built-in.
            TemplateManager.Instance.OpenTemplate(templateName, baseTypeName, true);
            CloseDialog();
        }

        private void ClearTemplatesGrid()
        {
            // Destroy all child elements
            foreach (Transform child in _parentButtons)
            {
                Destroy(child.gameObject);
            }
        }

        private void InitToggleDoNotShow()
        {
            // The listener is added before isOn is restored. A stored value that differs from the
            // toggle's current state therefore fires it and writes the same value back. With no
            // stored key, the toggle keeps its scene value and nothing is saved.
            _toggleDoNotShow.onValueChanged.AddListener(HandleToggleValueChange);

            if (PlayerPrefs.HasKey(PREFSKEY_TOGGLE_STATE))
            {
                _toggleDoNotShow.isOn = PlayerPrefs.GetInt(PREFSKEY_TOGGLE_STATE) == 1;
            }
        }

        private void HandleToggleValueChange(bool isOn)
        {
            PlayerPrefs.SetInt(PREFSKEY_TOGGLE_STATE, isOn ? 1 : 0);
            // Save writes the preference to disk now rather than waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }
    }
}
