/*
 * Manages spark templates stored as folders under the application's persistent data path, with
 * built-in ones under Assets/Templates and user ones under Templates. Saving and opening validate
 * names, update the shared current template name and raise OnSaveTemplate or OnOpenTemplate for
 * listeners to act on. Opening from disk runs a coroutine that reads the folder's metadata file
 * and collects bundled file paths before the event fires. Deleting asks for confirmation in a
 * modal dialog first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.SparkCreationUtility.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using Entity = ValdeDor.Common.Assets.Types.Sparks.Entities.Entity;
using Symbol = ValdeDor.Common.Assets.Types.Sparks.Symbols.Symbol;

namespace ValdeDor.SparkCreationUtility.Data
{
    public class TemplateManager : Singleton<TemplateManager>
    {
        private const string TEMPLATES_BUILTIN_FOLDER = "Assets/Templates";
        private const string TEMPLATES_USER_FOLDER = "Templates";
        private const string ERROR_MSG_TEMPLATE_CANNOT_BE_BLANK = "The template name cannot be blank.";
        private const string ERROR_MSG_TEMPLATE_ALREADY_EXISTS = "This template with this name already exists.";
        private const string ERROR_MSG_TEMPLATE_NOT_FOUND = "Couldn't find this template to delete.";

        public event Action<string, string> OnSaveTemplate;
        public event Action<TemplateMetadata, Type> OnOpenTemplate;

        private readonly string _templateBaseDirectory = Path.Combine(Application.persistentDataPath, TEMPLATES_BUILTIN_FOLDER);
        private readonly string _templateUserDirectory = Path.Combine(Application.persistentDataPath, TEMPLATES_USER_FOLDER);

        /// <summary>
        /// Lookup keys are case-sensitive, so GetSparkType("entity") throws while "Entity" returns
        /// the entity type.
        /// </summary>
        private static readonly Dictionary<string, Type> _sparkTypeMap = new Dictionary<string, Type>
        {
            { "Entity", typeof(Entity) },
            { "Config", typeof(Config) },
            { "Symbol", typeof(Symbol) },
            { "Audio", typeof(Audio) },
        };

        public string GetOrCreateTemplateUserDirectory()
        {
            if (!Directory.Exists(_templateUserDirectory))
            {
                Directory.CreateDirectory(_templateUserDirectory);
            }
            return _templateUserDirectory;
        }

        /// <summary>
        /// Creates the user folder first when it does not exist yet.
        /// </summary>
        public string[] GetUserTemplates()
        {
            return Directory.GetDirectories(GetOrCreateTemplateUserDirectory());
        }

        public void SaveTemplate(string templateName, bool allowDuplicate, Action<string> onError)
        {
            if (String.IsNullOrWhiteSpace(templateName))
            {
                onError?.Invoke(ERROR_MSG_TEMPLATE_CANNOT_BE_BLANK);
                return;
            }

            // The folder is not created here; its path is handed to the OnSaveTemplate listeners.
            string templateFolderToCreate = Path.Combine(_templateUserDirectory, templateName);
            // With allowDuplicate set, an existing folder of the same name is passed on anyway.
            if (!allowDuplicate && Directory.Exists(templateFolderToCreate))
            {
                onError?.Invoke(ERROR_MSG_TEMPLATE_ALREADY_EXISTS);
                return;
            }
            
            // Listeners receive the previous current template name, since it is replaced only
            // after the event.
            OnSaveTemplate?.Invoke(templateFolderToCreate, SparkifyDialog.CurrentTemplateName);
            SparkifyDialog.CurrentTemplateName = templateName;
        }

        public void OpenTemplate(string selectedTemplateName)
        {
            OpenTemplate(selectedTemplateName, null, false);
        }

        public void OpenTemplate(string selectedTemplateName, Type sparkBaseType, bool isBuiltIn)
        {
            // The current name is set before the load starts, so it changes even if reading the
            // metadata faults and OnOpenTemplate never fires.
            SparkifyDialog.CurrentTemplateName = selectedTemplateName;
            LogUtility.Log("Opening template '" + SparkifyDialog.CurrentTemplateName  + "'...");

            // Built-in templates are looked up in the base folder and others in the user folder.
            // The event fires from the coroutine once the metadata is loaded.
            Lifecycle.StartCoroutine(LoadTemplateCoroutine(Path.Combine(isBuiltIn ? _templateBaseDirectory : _templateUserDirectory, selectedTemplateName), (metadata =>
            {
                OnOpenTemplate?.Invoke(metadata, sparkBaseType);
            })));
        }
        
        public void OpenTemplate(TemplateMetadata templateMetadata)
        {
            SparkifyDialog.CurrentTemplateName = templateMetadata.Name;
            LogUtility.Log("Opening template '" + SparkifyDialog.CurrentTemplateName + "'...");
            
            // Uses the metadata as given, with no disk read and no base type, and raises the event
            // at once.
            OnOpenTemplate?.Invoke(templateMetadata, null);
        }
        
        public void DeleteTemplate(string selectedTemplateName, Action OnDeleteConfirmed, Action<string> onError)
        {
            // Only user templates can be deleted.
            string pathToTemplate = Path.Combine(_templateUserDirectory, selectedTemplateName);
            if (!Directory.Exists(pathToTemplate))
            {
                onError?.Invoke(ERROR_MSG_TEMPLATE_NOT_FOUND);
                return;
            }
            
            var buttons = new List<ModalDialogButton>
            {
                new ModalDialogButton
                {
                    Text = "Confirm",
                    OnButtonPressed = () =>
                    {
                        // Runs only on Confirm: the folder and everything under it is removed, and
                        // the current name is cleared if it was this template. Cancel has no
                        // handler and deletes nothing.
                        Directory.Delete(pathToTemplate, true);
                        if (SparkifyDialog.CurrentTemplateName == selectedTemplateName)
                        {
                            SparkifyDialog.CurrentTemplateName = null;
                        }
                        OnDeleteConfirmed?.Invoke();
                    }
                },
                new ModalDialogButton
                {
                    Text = "Cancel"
                }
            };

            ModalDialogManager.Instance.ShowDialog("Delete Template", "Are you sure you want to delete template " + selectedTemplateName + "?", buttons);
        }

        public static Type GetSparkType(string baseType)
        {
            // Throws on a null, empty or unmapped name rather than returning null.
            if (string.IsNullOrEmpty(baseType))
            {
                throw new ArgumentException("[TemplateManager] baseType cannot be null or empty!");
            }
            
            if (!_sparkTypeMap.TryGetValue(baseType, out var sparkType))
            {
                throw new ArgumentException("[TemplateManager] Unknown Spark type: '" + baseType + "'");
            }

            return sparkType;
        }

        public static void LoadTemplate(string templatePath, Action<TemplateMetadata> callback)
        {
            // Runs the load on the Lifecycle coroutine runner, and the callback gets the metadata
            // once loading completes.
            Lifecycle.StartCoroutine(LoadTemplateCoroutine(templatePath, callback));
        }

        private static IEnumerator LoadTemplateCoroutine(string templatePath, Action<TemplateMetadata> callback)
        {
            DirectoryInfo templateSubdirectory = new DirectoryInfo(templatePath);
            FileInfo[] templateFiles = templateSubdirectory.GetFiles();

            // Load Spark Metadata & wait for load to finish
            FileInfo metadataFile = templateFiles.FirstOrDefault(x => x.Name.ToLower().Equals("metadata.txt"));
            // The name match lower-cases file names, so METADATA.txt is found as well. The read is
            // then polled once per frame until it completes.
            Task<string> sparkMetadataTask = File.ReadAllTextAsync(metadataFile.FullName);
            while (!sparkMetadataTask.IsCompleted)
            {
                yield return null;
            }

            // On a faulted read the exception is logged and the callback is never called.
            if (sparkMetadataTask.IsFaulted)
            {
                LogUtility.LogException(sparkMetadataTask.Exception);
                yield break;
            }
            
            // The file's text becomes TemplateMetadata through an implicit conversion from string.
            TemplateMetadata sparkMetadata = sparkMetadataTask.Result;
            // Top-level files whose extension contains "dll", such as a .dll file, are bundled by
            // full path.
            sparkMetadata.BundledAssets = templateFiles.Where(x => x.Extension.Contains("dll")).Select(x => x.FullName).ToList();
            
            string templateAssetsFolder = Path.Combine(templatePath, "Assets");
            if (Directory.Exists(templateAssetsFolder))
            {
                // Every file directly in the Assets subfolder is added, without descending into
                // deeper folders.
                var assetNames = new DirectoryInfo(templateAssetsFolder).GetFiles().Select(x => x.FullName).ToList();
                sparkMetadata.BundledAssets.AddRange(assetNames);
            }
            
            string templateScriptsFolder = Path.Combine(templatePath, "Scripts");
            if (Directory.Exists(templateScriptsFolder))
            {
                FileInfo[] pythonFiles = new DirectoryInfo(templateScriptsFolder).GetFiles();
                // All files in the Scripts subfolder are taken regardless of extension. Without
                // that folder, BundledScripts keeps whatever the metadata set.
                sparkMetadata.BundledScripts = pythonFiles.Select(x => x.FullName).ToList();
            }
            
            callback?.Invoke(sparkMetadata);
        }
    }
}
