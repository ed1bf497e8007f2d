/*
 * Drives the Spark creation dialog. The user picks a built-in template, its metadata is loaded,
 * and the dialog shows only the section tabs allowed for the derived base type. On Create, every
 * section subscribed to OnBuildSpark writes into the shared SparkMetadata, ActorModel, PathToActor
 * and supplemental lists. The result is validated and the package is built on a worker task inside
 * a coroutine. The built package is then loaded and added to the loaded sparks. Calls must follow
 * this order: OnTemplateSelected, then TemplateLoadedHandler (which shows the creation panel),
 * then OnButtonCreate. OnResetButtonClicked clears all shared state and returns to template
 * selection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.SparkCreationUtility;
using System.Threading.Tasks;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.SparkCreationUtility.Sections;
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.SparkCreationUtility.Data;
using ValdeDor.SparkCreationUtility.Settings;
using ValdeDor.SparkCreationUtility.Utilities;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI.Extensions;
using ValdeDor.SparkCreationUtility.Controls;
using UnityEngine.UI;
using ValdeDor.Common.Utilities;

public partial class SparkifyDialog : ModalDialog
{
    #region Public Classes

    /// <summary>
    /// Inspector rule that maps one base type, matched by Type.Name ignoring case, to the section
    /// entries shown for it.
    /// </summary>
    [Serializable]
    private class BaseSparkTypeAllowedSections
    {
        public string SparkBaseType;
        public SparkDataSection[] SectionsAllowed;
    }

    /// <summary>
    /// One section entry within a base-type rule, optionally limited to advanced mode.
    /// </summary>
    [Serializable]
    private class SparkDataSection
    {
        public GameObject Section;
        /// <summary>
        /// When true, the entry is neither shown nor auto-selected unless StateData reports
        /// advanced mode.
        /// </summary>
        public bool IsAdvancedModeOnly;   
    }

    #endregion

    #region Inspector Fields

    [Header("Sparkify Dialog")]
    [SerializeField] private GameObject _templateContainer;
    [SerializeField] private GameObject _simpleModeContainer;
    [SerializeField] private GameObject _creationContainer;
    [SerializeField] private BaseTypeSelection _baseTypeSelection;
    [SerializeField] private SimpleTypeSelection _simpleTypeSelection;
    /// <summary>
    /// Looked up by template name first and then by display name to find the default preview
    /// texture.
    /// </summary>
    [SerializeField] private SparkIconLibrary _iconLibrary;
    [SerializeField] private Button _buttonCreate;

    [Space]
    [Header("Name")]
    [SerializeField] private TMP_InputField _inputName;
    [SerializeField] private Button _buttonName;

    [Space]
    [Header("Type")]
    [SerializeField] private Button _buttonType;
    [SerializeField] TMP_Dropdown _inputType;

    [Space]
    [Header("Visual")]
    [SerializeField] private TMP_InputField _inputVisual;

    [Space]
    [Header("Actor Viewer & Preview")]
    [SerializeField] private ModelViewerControl _viewerActor;
    [SerializeField] private TMP_InputField _inputPreview;
    [SerializeField] private ImageLoaderControl _previewImageLoader;

    [Space]
    [SerializeField] private SupplementalDataSection _sectionSupplemental;

    [Space]
    [Header("Spark Type Sections")]
    [Tooltip("All sections tabs (Toggles, not panel sections) that are available for all spark types, plus any additional UI (to set inactive).")]
    [SerializeField] private GameObject[] _sectionsAll;
    [Tooltip("All sections tabs (Toggles, not panel sections) that are available for the selected spark type, plus any additional UI to set active.")]
    [SerializeField] private BaseSparkTypeAllowedSections[] _sectionsBaseSparkTypeAllowed;
    #endregion

    #region Constants

    private const string ASSETS_DIRECTORY_NAME = "Assets";
    private const string SCRIPTS_DIRECTORY_NAME = "Scripts";
    private const string PREVIEW_FILE_NAME = "Preview.png";
    /// <summary>
    /// Relative to Application.persistentDataPath or Application.streamingAssetsPath; the
    /// persistent copy is checked first.
    /// </summary>
    private const string BUILT_IN_TEMPLATES_DIRECTORY = "Assets/Templates";
    private const string MY_SPARKS_DIRECTORY_NAME = "My Sparks";
    /// <summary>
    /// Stripped, with a trailing dot, from full type names when building the type tooltip.
    /// </summary>
    private const string COMMON_ASSET_TYPES_NAMESPACE = "ValdeDor.Common.Assets.Types";

    /// <summary>
    /// Added to the errors when the base type is Config and no section supplied a script.
    /// </summary>
    private const string CONFIG_SCRIPT_ERROR_MESSAGE =
        "Config Sparks require at least one valid Cause, Effect, or Trait .ember file.";
    /// <summary>
    /// Its Build runs on a thread-pool task started from BuildAndLoadSparkCoroutine.
    /// </summary>
    private readonly SparkPackageBuilder _packageBuilder = new SparkPackageBuilder();
    private readonly SparkActorExporter _actorExporter = new SparkActorExporter();
    private readonly SparkAssemblyDependencyResolver _assemblyDependencyResolver =
        new SparkAssemblyDependencyResolver();

    #endregion

    #region Fields

    /// <summary>
    /// Assigned in Awake, so the last instance to wake becomes Instance.
    /// </summary>
    private static SparkifyDialog _instance;

    /// <summary>
    /// Taken from the type dropdown's caption text in Start and updated with the type name whenever
    /// a template loads.
    /// </summary>
    private TooltipTrigger _inputTypeTooltip;

    /// <summary>
    /// Set in Start to the user's profile folder.
    /// </summary>
    private string _path;

    private string _selectedTemplateName;
    /// <summary>
    /// The exact type chosen in the template picker. SparkBaseType is derived from it and may be a
    /// broader type.
    /// </summary>
    private Type _selectedSparkType;
    /// <summary>
    /// Null until a template loads. OnButtonCreate sends the user back to template selection while
    /// it is null.
    /// </summary>
    private TemplateMetadata _selectedTemplateMetadata;
    /// <summary>
    /// Used as the preview when the image loader has no image for export.
    /// </summary>
    private Texture2D _defaultPreviewTexture;
    /// <summary>
    /// Non-null only while a build coroutine is running. OnButtonCreate ignores clicks while it is
    /// set, and both the success and failure paths clear it.
    /// </summary>
    private Coroutine _buildCoroutine;

    #endregion

    #region Properties

    /// <summary>
    /// Singleton object instance reference.
    /// </summary>
    public static SparkifyDialog Instance => _instance;

    /// <summary>
    /// The currently selected spark type that's allowed to be included in a spark (not the same as the C# class, this is the set of fields that can be populated in JSON)
    /// </summary>
    public Type SparkType { get; private set; }

    /// <summary>
    /// The spark base type *derived* from the selected spark type
    /// </summary>
    public Type SparkBaseType { get; private set; }

    /// <summary>
    /// The SparkMetadata that is currently being constructed, based on data the user has inputted so far
    /// </summary>
    public SparkMetadata SparkMetadata { get; set; } = new SparkMetadata();

    /// <summary>
    /// Reset to false by ResetBuildState.
    /// </summary>
    public bool UseActorPreview { get; set; }

    /// <summary>
    /// A file path to use as the preview file (not the Preview.png file found in the root directory of a spark).
    /// </summary>
    public Texture2D FilePreview { get; set; }

    /// <summary>
    /// A generated snowshot of a GameObject loaded in the viewer control.
    /// </summary>
    public Texture2D ActorPreview { get; set; }

    /// <summary>
    /// Actor model file path (full path including file name + extension).
    /// </summary>
    public string PathToActor { get; set; }

    /// <summary>
    /// A loaded Actor (GameObject) from GLTFast.
    /// </summary>
    public GameObject ActorModel { get; set; }

    /// <summary>
    /// A collection of supplemental files (such as runtime DLLs).
    /// </summary>
    public List<string> SupplementalFiles { get; set; } = new List<string>();

    /// <summary>
    /// A collection of supplemental scripts (Ember Language).
    /// </summary>
    public List<string> SupplementalScripts { get; set; } = new List<string>();

    /// <summary>
    /// A collection of files in the cue for batching (example being glb, images, etc.,)
    /// </summary>
    public List<string> BatchedFiles { get; set; } = new List<string>();

    /// <summary>
    /// A dictionary of loader tasks for batches actors.
    /// </summary>
    public Dictionary<string, Task<GameObject>> BatchedActorLoaders { get; set; } =
        new Dictionary<string, Task<GameObject>>();

    /// <summary>
    /// Raised after the type, name and default preview are refreshed, but before viewer mode and
    /// section visibility are updated.
    /// </summary>
    public event Action<TemplateMetadata> OnTemplateLoaded;
    public Action<Spark> OnSparkLoaded;
    public Action<Type> OnSparkTypeLoaded;
    public Action<bool> OnBatchModeChanged;
    public Action<GameObject> OnActorChanged;
    /// <summary>
    /// Multicast. TryCollectSectionData calls each subscriber separately, so a failure in one does
    /// not stop the others.
    /// </summary>
    public BuildSparkMethod OnBuildSpark;
    /// <summary>
    /// Returns a result whose IsSuccess and ErrorMessage feed the validation error list.
    /// </summary>
    public delegate SparkBuildResult BuildSparkMethod(SparkifyDialog window);

    public TemplateSavedMethod OnTemplateSaved;
    public delegate void TemplateSavedMethod(string newTemplatePath, string oldTemplateName);

    /// <summary>
    /// Set this true to use batch mode processes.
    /// </summary>
    public bool IsBatchMode;

    /// <summary>
    /// The name of the currently modifying template (if applicable).
    /// </summary>
    public static string CurrentTemplateName;

    /// <summary>
    /// A list of all of the spark types available to sparkify.
    /// </summary>
    public SparkTypeInfoList SparkTypeInfoList;

    #endregion

    #region Unity Methods

    /// <summary>
    /// Instance is set here, before any Start runs, so objects in the scene can reach the dialog
    /// from their own Start.
    /// </summary>
    private void Awake()
    {
        _instance = this;
    }

    private void Start()
    {
        // The tooltip component sits on the caption text of the dropdown, not on the dropdown
        // itself.
        _inputTypeTooltip = _inputType.captionText.GetComponent<TooltipTrigger>();

        _path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        ShowTemplateSelection();
    }

    /// <summary>
    /// Each subscription here is removed in OnDisable, so re-enabling the dialog does not add
    /// duplicate handlers. Enabling also returns the dialog to template selection.
    /// </summary>
    private void OnEnable()
    {
        if (_baseTypeSelection != null)
        {
            _baseTypeSelection.OnTemplateSelected += OnTemplateSelected;
        }

        if (_simpleTypeSelection != null)
        {
            _simpleTypeSelection.OnTemplateSelected += OnTemplateSelected;
        }

        if (_buttonType != null)
        {
            _buttonType.onClick.AddListener(OnResetButtonClicked);
        }

        if (_buttonCreate != null)
        {
            _buttonCreate.onClick.AddListener(OnButtonCreate);
        }

        // TemplateManager.Instance is not null-checked, unlike the serialized fields above.
        TemplateManager.Instance.OnSaveTemplate += TemplateSaveHandler;
        TemplateManager.Instance.OnOpenTemplate += TemplateOpenHandler;

        ShowTemplateSelection();
    }

    private void OnDisable()
    {
        if (_baseTypeSelection != null)
        {
            _baseTypeSelection.OnTemplateSelected -= OnTemplateSelected;
        }

        if (_simpleTypeSelection != null)
        {
            _simpleTypeSelection.OnTemplateSelected -= OnTemplateSelected;
        }

        if (_buttonType != null)
        {
            _buttonType.onClick.RemoveListener(OnResetButtonClicked);
        }

        if (_buttonCreate != null)
        {
            _buttonCreate.onClick.RemoveListener(OnButtonCreate);
        }

        TemplateManager.Instance.OnSaveTemplate -= TemplateSaveHandler;
        TemplateManager.Instance.OnOpenTemplate -= TemplateOpenHandler;
    }

    #endregion

    #region UI Initialization Methods

    /// <summary>
    /// Advanced mode shows the template container and simple mode shows the simple-type picker. The
    /// creation panel is always hidden here.
    /// </summary>
    private void ShowTemplateSelection()
    {
        var isAdvancedMode = StateData.Instance.AdvancedModeEnabled;

        SetActive(_templateContainer, isAdvancedMode);
        SetActive(_simpleModeContainer, !isAdvancedMode);
        SetActive(_creationContainer, false);

        if (_templateContainer != null)
        {
            // Create stays disabled until a template has loaded and ShowCreation runs.
            _buttonCreate.interactable = false;
        }
    }

    /// <summary>
    /// Clears the selection, actor, section inputs and build state, then returns to the picker.
    /// Section inputs are reset before ResetBuildState clears the shared lists.
    /// </summary>
    private void OnResetButtonClicked()
    {
        ResetTemplateSelection();
        ResetActorViewer();
        ResetSectionInputs();
        ResetBuildState();

        ShowTemplateSelection();
    }

    private void ResetTemplateSelection()
    {
        // Clearing SparkBaseType here means RequiresActor returns false and visibility falls back
        // to all sections until a new type is selected.
        _selectedTemplateName = null;
        _selectedSparkType = null;
        SparkBaseType = null;
        _selectedTemplateMetadata = null;
    }

    private void ResetActorViewer()
    {
        if (_viewerActor == null)
        {
            return;
        }

        // Model, preview and path are cleared only when a viewer is assigned.
        _viewerActor.ClearLoadedModel();
        ActorModel = null;
        ActorPreview = null;
        PathToActor = string.Empty;
    }

    private void ResetSectionInputs()
    {
        // Passing true includes inactive children, so sections on hidden tabs are reset as well.
        var actorViewerSections = GetComponentsInChildren<ActorViewerSection>(true);
        foreach (var actorViewerSection in actorViewerSections)
        {
            actorViewerSection.ResetColliderSettings();
        }

        var customGrabSections = GetComponentsInChildren<CustomGrabSection>(true);
        foreach (var customGrabSection in customGrabSections)
        {
            customGrabSection.ResetGrabPoints();
        }

        var audioFileSections = GetComponentsInChildren<AudioFileSection>(true);
        foreach (var audioFileSection in audioFileSections)
        {
            audioFileSection.ResetFiles();
        }

        // Row-based sections are emptied so rows from a previous template do not carry over.
        var toggleableSections = GetComponentsInChildren<ToggleableDataSection>(true);
        foreach (var toggleableSection in toggleableSections)
        {
            toggleableSection.ClearAllRows();
        }
    }

    private void ResetBuildState()
    {
        // A fresh SparkMetadata object replaces the old one, while the four collections below are
        // cleared in place.
        SparkMetadata = new SparkMetadata();
        SparkType = null;
        UseActorPreview = false;
        FilePreview = null;

        SupplementalFiles.Clear();
        SupplementalScripts.Clear();
        BatchedFiles.Clear();
        BatchedActorLoaders.Clear();
    }

    /// <summary>
    /// Swaps to the creation panel and enables Create. TemplateLoadedHandler calls it only after a
    /// template has loaded.
    /// </summary>
    private void ShowCreation()
    {
        SetActive(_templateContainer, false);
        SetActive(_simpleModeContainer, false);
        SetActive(_creationContainer, true);

        if (_buttonCreate != null)
        {
            _buttonCreate.interactable = true;
        }
    }

    /// <summary>
    /// The type state is set before the path lookup, so SparkType and SparkBaseType are already
    /// updated even when the template folder cannot be found.
    /// </summary>
    private void OnTemplateSelected(string templateName, Type baseType)
    {
        SelectTemplate(templateName, baseType);

        var templateSourcePath = GetBuiltInTemplatePath(templateName);
        if (string.IsNullOrEmpty(templateSourcePath))
        {
            ShowFailureDialog($"Could not find the built-in Spark template '{templateName}'.");
            return;
        }

        // TemplateLoadedHandler receives the result; a null metadata means the load failed.
        TemplateManager.LoadTemplate(templateSourcePath, TemplateLoadedHandler);
    }

    /// <summary>
    /// Example: a type deriving from Entity gets SparkBaseType Entity. A type related to none of
    /// the four gets null, which later makes the dialog show all sections and require no actor.
    /// </summary>
    private void SelectTemplate(string templateName, Type baseType)
    {
        _selectedTemplateName = templateName;
        _selectedSparkType = baseType;
        // The base type is the nearest template base type at or above the selected type (Audio
        // before Config, which it derives from).
        SparkBaseType = new[] { typeof(Audio), typeof(Entity), typeof(Config), typeof(Symbol) }
            .FirstOrDefault(type => type.IsAssignableFrom(baseType));
        // SparkBaseType is already set, so OnSparkTypeLoaded listeners receive the base type
        // rather than the exact selected type.
        SetSparkType(baseType);
    }

    /// <summary>
    /// Order matters here. Cloning gives a working copy the sections can edit without touching the
    /// template. The type and base type must be set before the display, preview, viewer mode and
    /// section visibility are computed from them.
    /// </summary>
    private void TemplateLoadedHandler(TemplateMetadata metadata)
    {
        if (metadata == null)
        {
            ShowFailureDialog($"Could not load the built-in Spark template '{_selectedTemplateName}'.");
            return;
        }

        _selectedTemplateMetadata = metadata;

        SparkMetadata = CloneSparkMetadata(metadata);
        // New lists replace the old ones, so references held elsewhere to the previous lists stop
        // tracking the dialog.
        SupplementalFiles = metadata.BundledAssets?.ToList() ?? new List<string>();
        SupplementalScripts = metadata.BundledScripts?.ToList() ?? new List<string>();

        UpdateTypeDisplay(metadata);
        UpdateNameField(metadata);
        UpdateDefaultPreview(metadata);

        OnTemplateLoaded?.Invoke(metadata);

        UpdateViewerMode(metadata);
        UpdateSectionVisibility();
        ShowCreation();
    }

    /// <summary>
    /// A null type leaves SparkType unchanged and raises no event.
    /// </summary>
    private void SetSparkType(Type sparkType)
    {
        if (sparkType == null)
        {
            return;
        }

        SparkType = sparkType;
        OnSparkTypeLoaded?.Invoke(SparkBaseType ?? sparkType);
    }

    /// <summary>
    /// Shows the type as the dropdown's only option. SetValueWithoutNotify selects it without
    /// raising onValueChanged.
    /// </summary>
    private void UpdateTypeDisplay(TemplateMetadata metadata)
    {
        if (_inputType == null)
        {
            return;
        }

        var selectedTypeDisplayName = GetSparkTypeDisplayName(metadata);
        _inputType.ClearOptions();
        _inputType.AddOptions(new List<string>
        {
            selectedTypeDisplayName
        });
        _inputType.SetValueWithoutNotify(0);

        if (_inputTypeTooltip != null)
        {
            _inputTypeTooltip.text = GetTypeTooltipName(metadata);
        }
    }

    /// <summary>
    /// Sets the text and placeholder to the same default name. GetSparkName also falls back to that
    /// name when the user clears the field.
    /// </summary>
    private void UpdateNameField(TemplateMetadata metadata)
    {
        if (_inputName == null)
        {
            return;
        }

        var defaultSparkName = GetDefaultSparkName(metadata);
        _inputName.SetTextWithoutNotify(defaultSparkName);

        if (_inputName.placeholder is TextMeshProUGUI placeholder)
        {
            placeholder.text = defaultSparkName;
        }
    }

    private void UpdateViewerMode(TemplateMetadata metadata)
    {
        if (_viewerActor == null)
        {
            return;
        }

        // Either a two-dimensional model type in the template or a Symbol base type switches the
        // viewer to 2D.
        var isSymbol = metadata.ModelType == ModelViewerControl.ModelViewerMode.TwoDimensional ||
                       SparkBaseType == typeof(Symbol);
        _viewerActor.SetMode(isSymbol
            ? ModelViewerControl.ModelViewerMode.TwoDimensional
            : ModelViewerControl.ModelViewerMode.ThreeDimensional);
    }

    private void UpdateDefaultPreview(TemplateMetadata metadata)
    {
        _defaultPreviewTexture = GetDefaultPreviewTexture(metadata);

        if (_previewImageLoader == null)
        {
            return;
        }

        _previewImageLoader.SetDefaultImage(_defaultPreviewTexture);
    }

    /// <summary>
    /// Entries are hidden first, then re-shown according to the rule matching the base type. With
    /// no match, every entry in _sectionsAll is shown and the first toggle is selected. With a
    /// match whose list is null, everything stays hidden and no toggle is selected.
    /// </summary>
    private void UpdateSectionVisibility()
    {
        HideAllSections();

        if (!TryGetAllowedSectionsForSelectedBaseType(out var allowedSections))
        {
            ShowAllSectionEntries();
            ActivateFirstSectionToggle(_sectionsAll);
            return;
        }

        if (allowedSections == null)
        {
            return;
        }

        var isAdvancedMode = StateData.Instance.AdvancedModeEnabled;
        foreach (var allowedSection in allowedSections)
        {
            // Entries marked advanced-only are skipped outside advanced mode, and so are null
            // entries.
            if (!IsSectionAllowed(allowedSection, isAdvancedMode))
            {
                continue;
            }

            ShowSectionEntry(allowedSection.Section);
        }

        ActivateFirstSectionToggle(allowedSections, isAdvancedMode);
    }

    private void HideAllSections()
    {
        if (_sectionsAll == null)
        {
            return;
        }

        foreach (var sectionEntry in _sectionsAll)
        {
            ResetSectionToggle(sectionEntry);
            SetActive(sectionEntry, false);
        }
    }

    private void ShowAllSectionEntries()
    {
        if (_sectionsAll == null)
        {
            return;
        }

        foreach (var sectionEntry in _sectionsAll)
        {
            ShowSectionEntry(sectionEntry);
        }
    }

    /// <summary>
    /// Returns true with the rule's list, which may be null, for the first matching rule. Returns
    /// false when no rules are set, the base type is null, or no rule matches.
    /// </summary>
    private bool TryGetAllowedSectionsForSelectedBaseType(out SparkDataSection[] sectionsAllowed)
    {
        sectionsAllowed = null;

        if (_sectionsBaseSparkTypeAllowed == null || SparkBaseType == null)
        {
            return false;
        }

        foreach (var baseSectionRules in _sectionsBaseSparkTypeAllowed)
        {
            if (baseSectionRules == null || string.IsNullOrWhiteSpace(baseSectionRules.SparkBaseType) ||
                !string.Equals(baseSectionRules.SparkBaseType, SparkBaseType.Name,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            sectionsAllowed = baseSectionRules.SectionsAllowed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Selects the first allowed entry that has a Toggle component, using the same advanced-mode
    /// filter as the visibility pass.
    /// </summary>
    private void ActivateFirstSectionToggle(SparkDataSection[] sections, bool isAdvancedMode)
    {
        if (sections == null)
        {
            return;
        }

        foreach (var sectionRule in sections)
        {
            if (!IsSectionAllowed(sectionRule, isAdvancedMode))
            {
                continue;
            }

            if (TryActivateSectionToggle(sectionRule.Section))
            {
                return;
            }
        }

        return;
    }

    /// <summary>
    /// Same as the overload above, but without the advanced-mode filter. It is used when all
    /// entries are shown.
    /// </summary>
    private void ActivateFirstSectionToggle(GameObject[] sections)
    {
        if (sections == null)
        {
            return;
        }

        foreach (var section in sections)
        {
            if (TryActivateSectionToggle(section))
            {
                return;
            }
        }

        return;
    }

    /// <summary>
    /// Returns false for a null entry or one without a Toggle, so callers move on to the next
    /// entry.
    /// </summary>
    private bool TryActivateSectionToggle(GameObject section)
    {
        if (section == null)
        {
            return false;
        }

        if (!section.TryGetComponent<Toggle>(out var toggle))
        {
            return false;
        }

        // Turning the toggle off silently first means setting isOn to true always raises
        // onValueChanged(true), even if it was already on.
        toggle.SetIsOnWithoutNotify(false);
        toggle.isOn = true;
        return true;
    }

    /// <summary>
    /// Example: an advanced-only entry returns true only when isAdvancedMode is true. An entry that
    /// is not advanced-only always returns true when its Section is assigned.
    /// </summary>
    private bool IsSectionAllowed(SparkDataSection section, bool isAdvancedMode)
    {
        if (section == null || section.Section == null)
        {
            return false;
        }

        return !section.IsAdvancedModeOnly || isAdvancedMode;
    }

    /// <summary>
    /// Tab toggles are shown. Panels flagged IsTabControlled are left inactive. Any other entry is
    /// activated.
    /// </summary>
    private void ShowSectionEntry(GameObject section)
    {
        if (section == null)
        {
            return;
        }

        if (section.TryGetComponent(out Toggle _))
        {
            SetActive(section, true);
            return;
        }

        if (section.TryGetComponent(out SparkCreationUtilitySection sectionComponent) &&
            sectionComponent.IsTabControlled)
        {
            SetActive(section, false);
            return;
        }

        SetActive(section, true);
    }

    /// <summary>
    /// Makes sure onValueChanged(false) reaches listeners exactly once. A toggle that is already
    /// off would not fire when isOn is set, so the event is invoked by hand.
    /// </summary>
    private void ResetSectionToggle(GameObject section)
    {
        if (section == null)
        {
            return;
        }

        if (!section.TryGetComponent<Toggle>(out var toggle))
        {
            return;
        }

        if (!toggle.isOn)
        {
            toggle.onValueChanged.Invoke(false);
            return;
        }

        toggle.isOn = false;
    }

    #endregion

    #region File & List Methods

    /// <summary>
    /// Order matters. BuildSparkMetadata makes SparkMetadata the same object as metadata, so data
    /// written by the sections lands in it. ApplyBudgetData then reads ActorModel and
    /// SupplementalFiles as the sections left them.
    /// </summary>
    private void OnButtonCreate()
    {
        if (_selectedTemplateMetadata == null)
        {
            ShowTemplateSelection();
            return;
        }

        if (_buildCoroutine != null)
        {
            return;
        }

        // Read once here, so changing the setting during a build does not affect that build.
        var createCasBackedSpark = SparkCreationSettings.CreateCasBackedSparks;

        var metadata = BuildSparkMetadata();
        if (!TryCollectSectionData(out var failureTitle, out var validationErrors))
        {
            ShowFailureDialog(failureTitle, string.Join("\n", validationErrors));
            return;
        }

        ApplyBudgetData(metadata);

        if (!TryCreatePackageRequest(metadata, out var packageRequest, out var packageError))
        {
            ShowFailureDialog("Spark Creation Failed", packageError);
            return;
        }

        // Create is disabled for the whole build. HandleBuildFailure re-enables it, while the
        // success path closes the dialog.
        _buttonCreate.interactable = false;
        var loadingDialog = ModalDialogManager.Instance.ShowDialog("Building Spark...", null, null, "Loading", false);
        _buildCoroutine = StartCoroutine(BuildAndLoadSparkCoroutine(
            packageRequest,
            loadingDialog,
            createCasBackedSpark,
            PathToActor,
            SupplementalFiles.ToArray()));
    }

    /// <summary>
    /// Starts from a copy of the template, then sets a new Guid, the name and the type. A new Guid
    /// on every call makes each build distinct. The copy becomes SparkMetadata.
    /// </summary>
    private SparkMetadata BuildSparkMetadata()
    {
        var metadata = CloneSparkMetadata(_selectedTemplateMetadata);
        metadata.Guid = Guid.NewGuid();
        metadata.Name = GetSparkName();
        metadata.Type = GetSparkTypeName();
        metadata.KeyVals ??= new Dictionary<string, string>();
        SparkMetadata = metadata;

        return metadata;
    }

    /// <summary>
    /// A JSON round trip gives a separate copy, so edits do not reach the source. Only members
    /// known to SparkMetadata survive, because the result is deserialized as SparkMetadata. A null
    /// input serializes to "null" and deserializes to null, so a new empty SparkMetadata is
    /// returned instead.
    /// </summary>
    private static SparkMetadata CloneSparkMetadata(SparkMetadata metadata)
    {
        var serializedMetadata = JsonConvert.SerializeObject(metadata);
        return JsonConvert.DeserializeObject<SparkMetadata>(serializedMetadata) ?? new SparkMetadata();
    }

    /// <summary>
    /// Returns true only when no errors were collected. failureTitle keeps the last specific title
    /// that was set. Example: a missing model followed by a missing Config script ends with "Ember
    /// Script Required" and both messages.
    /// </summary>
    private bool TryCollectSectionData(out string failureTitle, out List<string> validationErrors)
    {
        failureTitle = "Spark Creation Failed";
        validationErrors = new List<string>();
        SyncSelectedActorState();

        // Outputs from earlier attempts are wiped, so each Create starts from the section data as
        // it is now rather than adding to the previous run.
        SparkMetadata.KeyVals ??= new Dictionary<string, string>();
        SparkMetadata.KeyVals.Clear();
        SparkMetadata.EmberCauses = Array.Empty<string>();
        SparkMetadata.EmberEffects = Array.Empty<string>();
        SparkMetadata.EmberTraits = Array.Empty<string>();
        SupplementalFiles.Clear();
        SupplementalScripts.Clear();

        if (OnBuildSpark == null)
        {
            validationErrors.Add("No Spark data sections are available to build this Spark.");
            return false;
        }

        var allowedSectionEntries = GetAllowedSectionEntriesForSelectedBaseType();

        // GetInvocationList allows each section to be filtered, called and guarded one by one,
        // instead of one multicast call that would stop at the first exception.
        var buildDelegates = OnBuildSpark.GetInvocationList().Cast<BuildSparkMethod>();
        foreach (var buildDelegate in buildDelegates)
        {
            if (!ShouldBuildSection(buildDelegate.Target, allowedSectionEntries))
            {
                continue;
            }

            try
            {
                var buildResult = buildDelegate(this);
                if (buildResult.IsSuccess)
                {
                    continue;
                }

                // Two known messages are replaced with a specific dialog title and a more detailed
                // message. Other non-blank messages are added as they are.
                if (buildResult.ErrorMessage == "No actor model was provided.")
                {
                    failureTitle = GetRequiredActorFailureTitle();
                    validationErrors.Add(GetRequiredModelErrorMessage());
                    continue;
                }

                if (buildResult.ErrorMessage == "Audio Sparks require at least one audio file.")
                {
                    failureTitle = "Audio File Required";
                    validationErrors.Add("Audio Sparks require at least one audio file. Add a .wav, .ogg, or .mp3 file in the Audio section.");
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(buildResult.ErrorMessage))
                {
                    validationErrors.Add(buildResult.ErrorMessage);
                }
            }
            catch (Exception exception)
            {
                LogUtility.LogException(exception);
                validationErrors.Add(exception.Message);
            }
        }

        if (SparkBaseType == typeof(Config) && SupplementalScripts.Count == 0)
        {
            failureTitle = "Ember Script Required";
            validationErrors.Add(CONFIG_SCRIPT_ERROR_MESSAGE);
        }

        // This also catches Entity and Symbol sparks whose ActorViewerSection did not report the
        // missing actor. Contains keeps the message from being listed twice.
        if (RequiresActor() && !HasRequiredActor())
        {
            var requiredModelErrorMessage = GetRequiredModelErrorMessage();
            failureTitle = GetRequiredActorFailureTitle();
            if (!validationErrors.Contains(requiredModelErrorMessage))
            {
                validationErrors.Add(requiredModelErrorMessage);
            }
        }

        // Blank paths are dropped and duplicates are removed ignoring case, keeping the first
        // occurrence. Example: "A.dll" and "a.DLL" leave one entry.
        SupplementalFiles = SupplementalFiles
                            .Where(path => !string.IsNullOrWhiteSpace(path))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
        SupplementalScripts = SupplementalScripts
                              .Where(path => !string.IsNullOrWhiteSpace(path))
                              .Distinct(StringComparer.OrdinalIgnoreCase)
                              .ToList();

        return validationErrors.Count == 0;
    }

    /// <summary>
    /// Copies the viewer's current image or model, its preview and its path into the dialog, so
    /// sections and budget data see what is loaded now. Symbol uses the image properties and Entity
    /// uses the model properties.
    /// </summary>
    private void SyncSelectedActorState()
    {
        if (!RequiresActor() || _viewerActor == null || !_viewerActor.HasLoadedActor)
        {
            return;
        }

        if (SparkBaseType == typeof(Symbol))
        {
            ActorPreview = _viewerActor.LoadedImage;
            ActorModel = _viewerActor.LoadedImageModel;
            PathToActor = _viewerActor.PathToLoadedImage;
        }
        else
        {
            ActorPreview = _viewerActor.ActorPreview;
            ActorModel = _viewerActor.LoadedModel;
            PathToActor = _viewerActor.PathToLoadedModel;
        }
    }

    /// <summary>
    /// Only Symbol and Entity need an actor. Audio is matched before Config, so it never requires
    /// one.
    /// </summary>
    private bool RequiresActor()
    {
        if (SparkBaseType == null)
        {
            return false;
        }

        return SparkBaseType == typeof(Symbol) || SparkBaseType == typeof(Entity);
    }

    private bool HasRequiredActor()
    {
        return _viewerActor != null && _viewerActor.HasLoadedActor;
    }

    /// <summary>
    /// Falls back to every entry when no rule applies. With a rule, its non-null sections are
    /// returned; the advanced-only flag is not applied here.
    /// </summary>
    private GameObject[] GetAllowedSectionEntriesForSelectedBaseType()
    {
        if (!TryGetAllowedSectionsForSelectedBaseType(out var allowedSections) || allowedSections == null)
        {
            return _sectionsAll ?? Array.Empty<GameObject>();
        }

        return allowedSections
                .Select(section => section.Section)
                .Where(section => section != null)
                .ToArray();
    }

    /// <summary>
    /// Targets that are not SparkCreationUtilitySection components, such as static methods or other
    /// objects, always run. The actor section runs only when an actor is required. The Ember
    /// section always runs. Any other section runs only when one of the allowed entries represents
    /// it.
    /// </summary>
    private bool ShouldBuildSection(object buildTarget, GameObject[] allowedSectionEntries)
    {
        if (buildTarget is not SparkCreationUtilitySection component)
        {
            return true;
        }

        if (component is ActorViewerSection)
        {
            return RequiresActor();
        }

        if (component is EmberDataSection)
        {
            return true;
        }

        return allowedSectionEntries.Any(component.IsRepresentedBy);
    }

    private string GetRequiredActorFailureTitle()
    {
        return SparkBaseType == typeof(Symbol) ? "Image Required" : "Model Required";
    }

    private string GetRequiredModelErrorMessage()
    {
        return SparkBaseType == typeof(Symbol)
            ? "Symbol Sparks require an image. Select a .png or .jpg file in the Actor section."
            : "Entity Sparks require a model. Select a .glb or .gltf file in the Actor section.";
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first. The set of paths starts with
    /// "Metadata.txt", so no source or generated file can claim that name.
    /// </summary>
    private static bool TryValidatePackageFiles(
        IEnumerable<SparkPackageSourceFile> sourceFiles,
        IEnumerable<SparkPackageGeneratedFile> generatedFiles,
        out string errorMessage)
    {
        var errors = new List<string>();
        var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Metadata.txt" };

        foreach (var sourceFile in sourceFiles)
        {
            if (sourceFile == null || string.IsNullOrWhiteSpace(sourceFile.SourcePath))
            {
                errors.Add("A selected Spark file path is missing.");
                continue;
            }

            AddPackagePathErrors(sourceFile.RelativePath, relativePaths, errors);

            if (!File.Exists(sourceFile.SourcePath))
            {
                errors.Add($"Selected file does not exist: {sourceFile.SourcePath}");
            }

            // Any file placed under "Scripts" plus a separator must come from a source ending in
            // .ember, compared without regard to case.
            if (IsPackageScript(sourceFile.RelativePath) &&
                !string.Equals(Path.GetExtension(sourceFile.SourcePath), ".ember", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Ember scripts must use the .ember extension: {sourceFile.SourcePath}");
            }
        }

        foreach (var generatedFile in generatedFiles)
        {
            // Generated files with null or empty data are reported and skip the path checks.
            if (generatedFile == null || generatedFile.Data == null || generatedFile.Data.Length == 0)
            {
                errors.Add("A generated Spark file contains no data.");
                continue;
            }

            AddPackagePathErrors(generatedFile.RelativePath, relativePaths, errors);
        }

        errorMessage = string.Join("\n", errors);
        return errors.Count == 0;

        // Rejects blank or rooted paths and any path with a ".." segment. It then records the path
        // with separators normalized, comparing without regard to case. Example: "Scripts/a.ember"
        // and "SCRIPTS/A.EMBER" collide and produce the duplicate error.
        void AddPackagePathErrors(string relativePath, HashSet<string> relativePaths, ICollection<string> errors)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            {
                errors.Add($"The Spark package path '{relativePath}' is invalid.");
                return;
            }

            var normalized = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            foreach (var segment in normalized.Split(Path.DirectorySeparatorChar))
            {
                if (segment != "..")
                {
                    continue;
                }

                errors.Add($"The Spark package path '{relativePath}' is invalid.");
                return;
            }

            if (!relativePaths.Add(normalized))
            {
                errors.Add($"Multiple Spark files would be written to '{relativePath}'. Rename or remove one of the files.");
            }
        }

        // True when the path, with separators normalized, starts with the Scripts folder and a
        // separator. A bare "Scripts" does not match.
        bool IsPackageScript(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            var normalized = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            return normalized.StartsWith($"{SCRIPTS_DIRECTORY_NAME}{Path.DirectorySeparatorChar}",
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs on the main thread and polls each task once per frame, so the UI keeps updating while
    /// work runs elsewhere. Every failure goes through HandleBuildFailure and ends the coroutine.
    /// </summary>
    private IEnumerator BuildAndLoadSparkCoroutine(
        SparkPackageBuildRequest request,
        ModalDialog loadingDialog,
        bool createCasBackedSpark,
        string primaryActorPath,
        IReadOnlyCollection<string> supplementalFiles)
    {
        // Lets one frame pass after the loading dialog is shown before any work begins.
        yield return null;

        if (createCasBackedSpark)
        {
            var casTask = SparkCasPackagePreparer.PrepareAsync(
                request,
                primaryActorPath,
                supplementalFiles);
            while (!casTask.IsCompleted)
            {
                yield return null;
            }

            // On cancellation or fault the build stops. On success the request is replaced by the
            // one the preparer returns.
            if (casTask.IsCanceled || casTask.IsFaulted)
            {
                if (casTask.Exception != null)
                {
                    LogUtility.LogException(casTask.Exception);
                }

                HandleBuildFailure(
                    loadingDialog,
                    "We couldn’t store this Spark’s assets. Your selections are still available. Try creating the Spark again.");
                yield break;
            }

            request = casTask.Result;
        }

        // Build runs on the thread pool. Only its result is used back here on the main thread.
        var packageTask = Task.Run(() => _packageBuilder.Build(request));
        while (!packageTask.IsCompleted)
        {
            yield return null;
        }

        if (packageTask.IsFaulted)
        {
            LogUtility.LogException(packageTask.Exception);
            HandleBuildFailure(loadingDialog, "The Spark package could not be created. See the Unity console for details.");
            yield break;
        }

        var packageResult = packageTask.Result;
        if (!packageResult.IsSuccess)
        {
            LogUtility.LogError(packageResult.ErrorMessage);
            HandleBuildFailure(loadingDialog, packageResult.ErrorMessage);
            yield break;
        }

        var loadSparkTask = AssetLoader.LoadSpark(packageResult.PackagePath);
        while (!loadSparkTask.IsCompleted)
        {
            yield return null;
        }

        // A null spark is treated like a failed load.
        if (loadSparkTask.IsFaulted || loadSparkTask.Result == null)
        {
            LogUtility.LogException(loadSparkTask.Exception);
            HandleBuildFailure(loadingDialog, "The Spark package was created but could not be loaded. See the Unity console for details.");
            yield break;
        }

        var newSpark = loadSparkTask.Result;

        var loadedSparks = StateManager.Instance.Assets.LoadedSparks;
        var hasLoadedSpark = false;
        // Matching on GuidInstance keeps a spark that is already loaded from being added twice.
        foreach (var spark in loadedSparks)
        {
            if (spark.GuidInstance != newSpark.GuidInstance)
            {
                continue;
            }

            hasLoadedSpark = true;
            break;
        }

        if (!hasLoadedSpark)
        {
            loadedSparks.Add(newSpark);
        }

        // SparksLoaded receives the whole list, and FileCreated receives the new package path.
        EventManager.TriggerEvent(CommonEventCatalog.SparksLoaded, loadedSparks);
        EventManager.TriggerEvent(CommonEventCatalog.FileCreated, packageResult.PackagePath);

        if (loadingDialog != null)
        {
            loadingDialog.CloseDialog();
        }

        // Cleared before the dialog closes, so a reopened dialog accepts Create again.
        _buildCoroutine = null;
        LogUtility.Log($"Spark created successfully at {packageResult.PackagePath}");
        CloseDialog();
    }

    /// <summary>
    /// Closes the loading dialog, clears the running-build marker and re-enables Create, so the
    /// user can retry with the same selections. Then it shows the message.
    /// </summary>
    private void HandleBuildFailure(ModalDialog loadingDialog, string message)
    {
        if (loadingDialog != null)
        {
            loadingDialog.CloseDialog();
        }

        _buildCoroutine = null;
        _buttonCreate.interactable = true;
        ShowFailureDialog("Spark Creation Failed", message);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Counts are taken from the current actor and the deduplicated supplemental files. It must
    /// therefore run after TryCollectSectionData.
    /// </summary>
    private void ApplyBudgetData(SparkMetadata metadata)
    {
        var budgetData = new SparkBudgetData(ActorModel, SupplementalFiles);
        metadata.TextureCount = budgetData.TextureCount;
        metadata.TriangleCount = budgetData.TriangleCount;
        metadata.SupplementalAssetsCount = budgetData.SupplementalAssetsCount;
        metadata.SupplementalAssetsTotalSize = budgetData.SupplementalAssetsTotalSize;
    }

    /// <summary>
    /// Uses an image from the loader when there is one, otherwise the template's default texture,
    /// which may be null.
    /// </summary>
    private Texture2D GetPreviewTextureForExport()
    {
        if (_previewImageLoader != null)
        {
            var loadedImage = _previewImageLoader.GetImageForExport();
            if (loadedImage != null)
            {
                return loadedImage;
            }
        }

        return _defaultPreviewTexture;
    }

    /// <summary>
    /// Checks the icon for the template name first, then the icon for the spark's display name.
    /// Returns null when no library is assigned.
    /// </summary>
    private Texture2D GetDefaultPreviewTexture(TemplateMetadata metadata)
    {
        if (_iconLibrary == null)
        {
            return null;
        }

        if (!string.IsNullOrEmpty(_selectedTemplateName) &&
            _iconLibrary.GetIcon(_selectedTemplateName, out var templateIcon))
        {
            return templateIcon;
        }

        var sparkDisplayName = GetCurrentSparkDisplayName(metadata);
        _iconLibrary.GetIcon(sparkDisplayName, out var icon);
        return icon;
    }

    /// <summary>
    /// A blank or whitespace-only name falls back to the template-derived default.
    /// </summary>
    private string GetSparkName()
    {
        if (_inputName != null && !string.IsNullOrWhiteSpace(_inputName.text))
        {
            return _inputName.text;
        }

        return GetDefaultSparkName(_selectedTemplateMetadata);
    }

    /// <summary>
    /// With no template name, the fallback is built from the display name. Example: no metadata and
    /// no selected type or template name gives "New Spark Spark".
    /// </summary>
    private string GetDefaultSparkName(TemplateMetadata metadata)
    {
        if (metadata != null && !string.IsNullOrWhiteSpace(metadata.Name))
        {
            return DisplayNameUtility.GetDisplayName(metadata.Type, metadata.Name);
        }

        return $"New {GetCurrentSparkDisplayName(metadata)} Spark";
    }

    /// <summary>
    /// Prefers the full name of the selected CLR type. Otherwise it uses the template's stored type
    /// string.
    /// </summary>
    private string GetSparkTypeName()
    {
        return _selectedSparkType != null ? _selectedSparkType.FullName : _selectedTemplateMetadata.Type;
    }

    /// <summary>
    /// Sources are tried in this order: the selected type, the template name, the metadata type
    /// string, and finally the literal "Spark".
    /// </summary>
    private string GetCurrentSparkDisplayName(TemplateMetadata metadata)
    {
        if (_selectedSparkType != null)
        {
            return DisplayNameUtility.GetDisplayName(_selectedSparkType);
        }

        if (!string.IsNullOrEmpty(_selectedTemplateName))
        {
            return DisplayNameUtility.GetDisplayName(metadata?.Type, _selectedTemplateName);
        }

        if (metadata == null || string.IsNullOrEmpty(metadata.Type))
        {
            return "Spark";
        }

        return GetDisplayNameFromType(metadata.Type);
    }

    /// <summary>
    /// When the base type and the selected type differ, returns both display names joined by a dot.
    /// Otherwise it returns the plain current display name.
    /// </summary>
    private string GetSparkTypeDisplayName(TemplateMetadata metadata)
    {
        if (SparkBaseType == null || _selectedSparkType == null || SparkBaseType == _selectedSparkType)
        {
            return GetCurrentSparkDisplayName(metadata);
        }

        return $"{DisplayNameUtility.GetDisplayName(SparkBaseType)}.{DisplayNameUtility.GetDisplayName(_selectedSparkType)}";
    }

    /// <summary>
    /// Strips the namespace of Spark plus a dot before the last segment is formatted.
    /// </summary>
    private string GetDisplayNameFromType(string type)
    {
        var sparkNamespace = typeof(Spark).Namespace;
        return GetDisplayNameFromType(type, $"{sparkNamespace}.");
    }

    /// <summary>
    /// Uses the selected type's full name, or the metadata type. The common asset-types prefix is
    /// removed, so the tooltip keeps the sub-namespace.
    /// </summary>
    private string GetTypeTooltipName(TemplateMetadata metadata)
    {
        var type = _selectedSparkType != null
            ? _selectedSparkType.FullName
            : metadata.Type;

        if (string.IsNullOrEmpty(type))
        {
            return string.Empty;
        }

        return GetDisplayNameFromType(type, $"{COMMON_ASSET_TYPES_NAMESPACE}.");
    }

    /// <summary>
    /// Removes the prefix, keeps everything up to and including the last dot, and replaces only the
    /// last segment with its display name. Example: "Sparks.Entities.Foo" has its last dot at index
    /// 15, giving "Sparks.Entities." plus the display name of "Foo". With no dot, the index is -1
    /// and the whole string is formatted.
    /// </summary>
    private string GetDisplayNameFromType(string type, string namespacePrefix)
    {
        var typeWithoutNamespace = type.Replace(namespacePrefix, string.Empty);
        var typeNameStartIndex = typeWithoutNamespace.LastIndexOf('.');
        var typeName = typeWithoutNamespace[(typeNameStartIndex + 1)..];
        var displayName = DisplayNameUtility.GetDisplayName(type, typeName);

        return typeWithoutNamespace[..(typeNameStartIndex + 1)] + displayName;
    }

    /// <summary>
    /// Returns the first folder that exists, checking persistent data before streaming assets.
    /// Returns null when neither holds the template, and OnTemplateSelected reports that as a
    /// failure.
    /// </summary>
    private string GetBuiltInTemplatePath(string templateName)
    {
        var persistentTemplatePath = Path.Combine(Application.persistentDataPath, BUILT_IN_TEMPLATES_DIRECTORY,
            templateName);
        if (Directory.Exists(persistentTemplatePath))
        {
            return persistentTemplatePath;
        }

        var streamingTemplatePath =
            Path.Combine(Application.streamingAssetsPath, BUILT_IN_TEMPLATES_DIRECTORY, templateName);
        if (Directory.Exists(streamingTemplatePath))
        {
            return streamingTemplatePath;
        }

        return null;
    }

    private void ShowFailureDialog(string message)
    {
        ShowFailureDialog("Spark Creation Failed", message);
    }

    /// <summary>
    /// Shows a dialog with a single OK button that closes it.
    /// </summary>
    private void ShowFailureDialog(string title, string message)
    {
        ModalDialogManager.Instance.ShowDialog(
            title,
            message,
            new List<ModalDialogButton>
            {
                new ModalDialogButton { Text = "OK", CloseDialogOnPress = true }
            });
    }

    /// <summary>
    /// Skips null targets, so inspector references left unassigned are ignored.
    /// </summary>
    private static void SetActive(GameObject target, bool isActive)
    {
        if (target == null)
        {
            return;
        }

        target.SetActive(isActive);
    }

    #endregion
}
