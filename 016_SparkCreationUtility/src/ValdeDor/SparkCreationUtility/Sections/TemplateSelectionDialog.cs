/*
 * Lets the user save, overwrite, open and delete user templates through the template manager
 * singleton. Awake wires the buttons and fills the dropdown with template file names. OnEnable
 * refreshes the current template label each time the dialog is shown. Save and delete errors
 * arrive through callbacks that show a message label. A save closes the dialog only when no error
 * label is showing, and an open always closes it.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Manager;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.UI;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.SparkCreationUtility.Data;
using ValdeDor.SparkCreationUtility.Utilities;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

namespace ValdeDor.SparkCreationUtility.Sections {
    public class TemplateSelectionDialog : ModalDialog {
        [SerializeField]
        private TMP_InputField currentTemplateField;
        [SerializeField]
        private Button overwriteCurrentTemplateButton;
        
        [Space]
        [SerializeField]
        private Button openTemplateButton;
        [SerializeField]
        private Button deleteTemplateButton;
        [SerializeField]
        private TMP_Dropdown openTemplateDropdown;
        [SerializeField]
        private TMP_Text openTemplateErrorMessage;
        
        [Space]
        [FormerlySerializedAs("templateNameInputField")]
        [SerializeField]
        private TMP_InputField saveTemplateNameInputField;
        [SerializeField]
        private Button saveTemplateButton;
        [SerializeField]
        private TMP_Text saveTemplateErrorMessage;
        
        
        private const string ERROR_MSG_TEMPLATE_SAVE_FIRST = "Save a template before trying to load one.";
        
        private void Awake() {
            
            // Save
            saveTemplateButton.onClick.AddListener(SaveNewTemplate);
            overwriteCurrentTemplateButton.onClick.AddListener(OverwriteTemplate);

            // Load
            openTemplateButton.onClick.AddListener(OpenTemplate);
            deleteTemplateButton.onClick.AddListener(DeleteTemplate);
            // Choosing another template hides an earlier open or delete error.
            openTemplateDropdown.onValueChanged.AddListener(_ => {
                openTemplateErrorMessage.gameObject.SetActive(false);
            });

            // The dropdown is filled here once, then again only after saves and successful
            // deletes, not on each showing.
            PopulateOpenTemplateDropdown();
        }

        /// <summary>
        /// The dialog is kept when it closes, so the current template is shown anew each time it opens.
        /// </summary>
        private void OnEnable() {
            UpdateCurrentTemplateLabel();
        }

        private void UpdateCurrentTemplateLabel() {
            currentTemplateField.text = SparkifyDialog.CurrentTemplateName;
            // Overwriting is offered only when a current template name exists.
            overwriteCurrentTemplateButton.gameObject.SetActive(!string.IsNullOrEmpty(SparkifyDialog.CurrentTemplateName));
        }

        private void PopulateOpenTemplateDropdown() {
            var paths = TemplateManager.Instance.GetUserTemplates();

            openTemplateDropdown.ClearOptions();
            // GetFileName strips the folders, and the resulting text is what OpenTemplate and
            // DeleteTemplate pass back to the manager as the template name.
            openTemplateDropdown.AddOptions(paths.Select(Path.GetFileName).ToList());
        }
        
        private void OverwriteTemplate() {
            // Overwrite passes the current name with allowDuplicate true, while a new save passes
            // the typed name with false.
            SaveTemplate(currentTemplateField.text,true);
        }
        
        private void SaveNewTemplate() {
            SaveTemplate(saveTemplateNameInputField.text, false);
        }

        /// <summary>
        /// A refused save keeps the dialog open with the manager's message shown.
        /// </summary>
        private void SaveTemplate(string templateName, bool allowDuplicate) {
            // Hidden first, so the check after the call sees only this attempt's error. That check
            // sees an error only if the manager ran the callback before returning.
            saveTemplateErrorMessage.gameObject.SetActive(false);
            TemplateManager.Instance.SaveTemplate(templateName, 
                allowDuplicate, 
                error => {
                saveTemplateErrorMessage.text = error;
                saveTemplateErrorMessage.gameObject.SetActive(true);
            });
            
            PopulateOpenTemplateDropdown();
            if (!saveTemplateErrorMessage.gameObject.activeSelf) {
                CloseDialog();
            }
        }

        private void OpenTemplate() {
            // With no templates, a message is shown instead of indexing into an empty options
            // list.
            if (openTemplateDropdown.options.Count == 0) {
                openTemplateErrorMessage.text = ERROR_MSG_TEMPLATE_SAVE_FIRST;
                openTemplateErrorMessage.gameObject.SetActive(true);
                return;
            }
            
            var templateName = openTemplateDropdown.options[openTemplateDropdown.value].text;
            // The dialog closes right after the call. No error path is given for opening.
            TemplateManager.Instance.OpenTemplate(templateName);
            
            CloseDialog();
        }

        private void DeleteTemplate() {
            // With no templates listed, delete does nothing and shows no message.
            if (openTemplateDropdown.options.Count == 0) {
                return;
            }

            var templateName = openTemplateDropdown.options[openTemplateDropdown.value].text;
            // On success the dropdown is refilled. Errors use the open section's label.
            TemplateManager.Instance.DeleteTemplate(
                templateName,
                () => PopulateOpenTemplateDropdown(),
                error => {
                    openTemplateErrorMessage.text = error;
                    openTemplateErrorMessage.gameObject.SetActive(true);
                }
            );
        }
    }
}
