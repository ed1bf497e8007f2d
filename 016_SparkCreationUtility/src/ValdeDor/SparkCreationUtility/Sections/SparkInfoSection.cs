/*
 * Holds the spark type, name and preview image fields, and writes them into the dialog's spark
 * metadata when a spark is built. Start fills the type combo box and selects its first entry.
 * Choosing a valid entry picks a default preview texture from the base class of the selected type.
 * Loading a spark or a template selects its type through a reverse lookup of shortened names.
 * Loading a spark also remembers its name and type, so that an unedited name survives a rebuild of
 * the same type.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Controls;
using ValdeDor.SparkCreationUtility.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.SparkCreationUtility.Sections {
    public partial class SparkInfoSection : SparkCreationUtilitySection {
        /// <summary>
        /// Maps a shortened combo box entry to its full type name. It is read forward on selection
        /// and on build, and searched by value on load.
        /// </summary>
        private Dictionary<string, string> _shortenedNamesToTypeNames = new Dictionary<string, string>();
        /// <summary>
        /// Maps a full type name to the assembly that resolves it. A name missing here leaves the
        /// previous default texture in place.
        /// </summary>
        private Dictionary<string, Assembly> _typeNameToAssembly = new Dictionary<string, Assembly>();
        private Texture2D _defaultTexture;
        
        // The GameObject keeping track of the name maker. This is disabled in batch mode.
        [SerializeField]
        private GameObject sparkNameControlGameObject;
        [SerializeField]
        private TMP_InputField sparkNameField;
        [SerializeField]
        private ImageLoaderControl previewImageControl;
        [SerializeField]
        private AutoCompleteComboBox autoCompleteComboBox;
        [SerializeField]
        private Image autoCompleteComboBoxOutline;
        [SerializeField]
        private Toggle useActorPreviewToggle;
        
        /// <summary>
        /// Cached so that GetTypes runs at most once per component, however often the list is
        /// rebuilt.
        /// </summary>
        private string[] _sparkTypesFetched;
        private string _loadedSparkName;
        private string _loadedSparkType;
        /// <summary>
        /// Set by any notified change of the name field. Loading a spark writes the field without
        /// notification, so the flag stays false.
        /// </summary>
        private bool _sparkNameEdited;
        
        
        protected override void Awake() {
            base.Awake();

            // Configure certain fields not available from the inspector
            sparkNameField.onValueChanged.AddListener(OnSparkNameChanged);
            
            // Do things whenever the combo box is updated
            autoCompleteComboBox.OnSelectionChanged.AddListener((_, isValid) => {
                if (!isValid) 
                    return;
                
                if (!autoCompleteComboBox.FetchValidOption(out var shortenedSelection)) {
                    return;
                }

                if (_shortenedNamesToTypeNames.TryGetValue(shortenedSelection, out var selectedType)) {
                    shortenedSelection = selectedType;
                }

                if (!_typeNameToAssembly.TryGetValue(shortenedSelection, out var assembly))
                    return;
                    
                // Becomes null when the assembly cannot resolve the type name.
                _defaultTexture = GetTextureFromTypeAndAssembly(shortenedSelection, assembly);
            });
            autoCompleteComboBox.OnSelectionValidityChanged.AddListener(isValid => { autoCompleteComboBoxOutline.color = isValid ? Color.white : Color.red; });
        }

        protected override void OnSparkTypeLoaded(System.Type typeLoaded) {
            // Changing the type forgets any loaded spark's name, so a build after this uses the
            // field text.
            ResetLoadedSparkName();
            // Simulate a selection for this type to load the appropriate context menu and image
            var autoCompleteCombo = ShortenSparkTypeName(typeLoaded.FullName);

            autoCompleteComboBox.SetSelectedItem(autoCompleteCombo);
        }

        protected override void OnBatchModeChanged(bool isBatchMode) {
            // Disable the name controls in batch mode.
            sparkNameControlGameObject.SetActive(!isBatchMode);
        }

        protected override SparkBuildResult OnSparkBuild(SparkifyDialog window) {
            // Check the autocompleteField reports a valid spark type
            if (!autoCompleteComboBox.FetchValidOption(out var localizedTypeName)) {
                LogUtility.LogError("Invalid Spark Type Selected");
                return SparkBuildResult.Failed("Invalid Spark Type Selected.");
            }

            // A shortened entry stores its full type name. An entry with no mapping is stored as
            // the type name itself.
            var sparkTypeString = _shortenedNamesToTypeNames.TryGetValue(localizedTypeName, out var value) ? value : localizedTypeName;
            // For example, "Sparks.Door" has its last dot at index 6, so the slice from 7 gives
            // "New Door". An entry with no dot gives -1 + 1 = 0, so the whole entry is used.
            var defaultName = $"New {localizedTypeName[(localizedTypeName.LastIndexOf('.') + 1)..]}";
            var fieldName = string.IsNullOrEmpty(sparkNameField.text) ? defaultName : sparkNameField.text;
            // The loaded name is kept only when the field was not edited, a spark name was loaded,
            // and the selected type still matches the loaded type by ordinal comparison. Otherwise
            // the field text is used, or the default when the field is empty.
            var keepLoadedSparkName = !_sparkNameEdited && !string.IsNullOrEmpty(_loadedSparkName) &&
                                      string.Equals(_loadedSparkType, sparkTypeString,
                                          StringComparison.Ordinal);
            window.SparkMetadata.Name = keepLoadedSparkName ? _loadedSparkName : fieldName;
            _window.UseActorPreview = useActorPreviewToggle != null && useActorPreviewToggle.isOn;

            // An image the user picked wins over the type's default texture, which may be null.
            window.FilePreview = previewImageControl.ImageLoaded == null ? _defaultTexture : previewImageControl.ImageLoaded;

            window.SparkMetadata.Type = sparkTypeString;
            
            return SparkBuildResult.Successful;
        }

        protected override void OnSparkLoaded(ValdeDor.Common.Assets.Types.Sparks.Spark spark) {
            // FirstOrDefault on a dictionary returns a default pair with a null Key when nothing
            // matches, so the full type name is then used as the entry.
            var partial = _shortenedNamesToTypeNames.FirstOrDefault(x => x.Value == spark.Type).Key ?? spark.Type;

            autoCompleteComboBox.SetSelectedItem(partial);
            var selectionResult = autoCompleteComboBox.FetchValidOption(out _);
            // On failure, the remembered name, type and edited flag keep their earlier values, and
            // the name and preview fields are not touched.
            if (!selectionResult) {
                LogUtility.LogError("Spark type " + partial + " was not found.");
                return;
            }

            _loadedSparkName = spark.Name;
            _loadedSparkType = spark.Type;
            _sparkNameEdited = false;
            // Written without notification, so OnSparkNameChanged does not mark the name as
            // edited.
            sparkNameField.SetTextWithoutNotify(DisplayNameUtility.GetDisplayName(spark.GetType(), spark.Name));
            previewImageControl.SetImageLoaded(spark.Preview);
        }

        protected override void OnTemplateLoaded(TemplateMetadata metadata) {
            ResetLoadedSparkName();

            // The longform json encoding of a type includes its assembly, shorten it here to match the name in the dropdown box
            var sparkTypeString = metadata.Type;
            var partial = _shortenedNamesToTypeNames.FirstOrDefault(x => x.Value == sparkTypeString).Key ?? sparkTypeString;
            autoCompleteComboBox.SetSelectedItem(partial);

            var selectionResult = autoCompleteComboBox.FetchValidOption(out _);

            // If the spark type is new, or custom we may not have it in the auto complete, so just add it.
            if (!selectionResult) {
                // A type the list does not know is added as an option, so the template's type can
                // still be selected and built.
                autoCompleteComboBox.AvailableOptions.Add(partial);
                autoCompleteComboBox.SetSelectedItem(partial);
            }
        }

        private void OnSparkNameChanged(string b) {
            _sparkNameEdited = true;
        }

        private void ResetLoadedSparkName() {
            _loadedSparkName = null;
            _loadedSparkType = null;
            _sparkNameEdited = false;
        }

        private void Start() {
            // DIM-4567 - Deferring the resource lookup to here will make sure that the resource
            // folder is loaded and setup.

            if (!GatherSparkTypes()) {
                // With an uninitialized combo box, nothing is listed and nothing is selected.
                return;
            }

            // Selecting the first entry lets a build pass the type check without any user choice.
            if (autoCompleteComboBox.AvailableOptions.Count > 0) {
                autoCompleteComboBox.SetSelectedItem(autoCompleteComboBox.AvailableOptions[0]);
            }
        }

        private bool GatherSparkTypes() {
            if (!autoCompleteComboBox.Initialized) {
                Debug.LogError("Auto Complete is not initialized.");
                return false;
            }

            // Clearing first stops repeated calls from listing the same types twice.
            autoCompleteComboBox.ClearItems();

            // Fetch the types only once since GetTypes is very expensive
            if (_sparkTypesFetched == null) {
                _sparkTypesFetched = GetTypes(typeof(Spark));
            }

            autoCompleteComboBox.AddItem(_sparkTypesFetched.ToList());

            return true;
        }

        /// <summary>
        /// Drops the common namespace prefix and replaces the last segment with its display name,
        /// e.g. "ValdeDor.Common.Assets.Types.Sparks.Door" becomes "Sparks." plus Door's display
        /// name.
        /// </summary>
        private string ShortenSparkTypeName(string typeName) {
            // Replace removes the namespace text wherever it occurs. A name with no dot gives
            // finalPoint -1, so the prefix is empty and the whole name becomes the snippet.
            var longformTypeNamePrefix = typeName.Replace("ValdeDor.Common.Assets.Types.", "");
            var finalPoint = longformTypeNamePrefix.LastIndexOf('.');

            var typeNameSnippet = longformTypeNamePrefix[(finalPoint + 1)..];
            var properDisplayName = DisplayNameUtility.GetDisplayName(typeName, typeNameSnippet);
            return longformTypeNamePrefix[..(finalPoint + 1)] + properDisplayName;
        }

        private Texture2D GetTextureFromTypeAndAssembly(string typeName, Assembly assembly) {
            var type = assembly.GetType(typeName);
            if (type == null) {
                LogUtility.LogWarning($"Can't find default preview image for type {typeName}");
                return null;
            }

            // The checks run in this order, so a type matching more than one gets the first
            // texture. A type matching none falls back to the Entity texture.
            if (typeof(Entity).IsAssignableFrom(type)) {
                return Resources.Load<Texture2D>("Entity");
            }

            if (typeof(Config).IsAssignableFrom(type)) {
                return Resources.Load<Texture2D>("Config");
            }

            if (typeof(Symbol).IsAssignableFrom(type)) {
                return Resources.Load<Texture2D>("Symbol");
            }

            return Resources.Load<Texture2D>("Entity");
        }
    }
}
