/*
 * Lists the user's template folders as pooled buttons, shows a chosen template's metadata and
 * opens it. The buttons are rebuilt from the template directory at start and after each zip
 * import. Clicking one loads that folder's metadata through TemplateManager, caches it per folder
 * and fills the description. The load button stays disabled until a template has been shown; it
 * then passes the chosen metadata to TemplateManager and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility;
using ValdeDor.SparkCreationUtility.Controls;
using ValdeDor.SparkCreationUtility.Data;
using ValdeDor.SparkCreationUtility.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

public class CustomSparkTypeSelector : MonoBehaviour
{
    [SerializeField] BaseTypeSelectionDialog dialog;
    [SerializeField] Transform sparkTypeContentParent;
    [SerializeField] Button sparkTypePrefab;
    [SerializeField] FileBrowserButton importSparkAsTemplateButton;
    [SerializeField] Button loadTemplateButton;
    [SerializeField] TMP_Text descriptionField;

    /// <summary>
    /// Set by the last metadata shown; LoadTemplate does nothing while this is null.
    /// </summary>
    TemplateMetadata _selectedTemplate;

    ObjectPool<Button> _buttonPool;
    /// <summary>
    /// Live buttons keyed by template folder path, so a refresh can return all of them to the pool.
    /// </summary>
    readonly Dictionary<string, Button> _buttonsByPath = new();
    /// <summary>
    /// Per-folder metadata cache. It survives refreshes; only an import into a folder evicts that
    /// folder's entry.
    /// </summary>
    readonly Dictionary<string, TemplateMetadata> _loadedTemplates = new();

    void Awake()
    {
        // Missing references disable the component before anything subscribes, and OnDestroy runs
        // the same check so it skips unsubscribing.
        if (!HasRequiredReferences())
        {
            enabled = false;
            return;
        }

        _buttonPool = new ObjectPool<Button>(
            () => Instantiate(sparkTypePrefab, sparkTypeContentParent),
            button => button.gameObject.SetActive(true),
            button =>
            {
                // Release strips the click listener, which captures a folder path, so a reused
                // button never opens a stale folder; the button is then hidden and moved to the
                // end of its parent.
                button.onClick.RemoveAllListeners();
                button.gameObject.SetActive(false);
                button.transform.SetAsLastSibling();
            },
            display => Destroy(display.gameObject)
        );

        FetchUserSuppliedTypes();
        loadTemplateButton.onClick.AddListener(LoadTemplate);
        // Stays off until ShowSelectedType finishes with a template.
        loadTemplateButton.interactable = false;
        importSparkAsTemplateButton.OnFileBrowserClosed += ImportSparkAsTemplate;
    }

    void OnDestroy()
    {
        if (!HasRequiredReferences())
        {
            return;
        }

        loadTemplateButton.onClick.RemoveListener(LoadTemplate);
        importSparkAsTemplateButton.OnFileBrowserClosed -= ImportSparkAsTemplate;
    }

    public void ImportSparkAsTemplate(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var templateUserDirectory = Singleton<TemplateManager>.Instance.GetOrCreateTemplateUserDirectory();
        var zipfile = Path.GetFileName(path);
        // Example: "D/Fire.zip" is extracted into "<templates>/Fire", overwriting existing files.
        // That folder's cached metadata is then evicted, so its next click reloads it.
        ZipFile.ExtractToDirectory(path, Path.Combine(templateUserDirectory, Path.GetFileNameWithoutExtension(zipfile)), true);
        _loadedTemplates.Remove(Path.Combine(templateUserDirectory, Path.GetFileNameWithoutExtension(zipfile)));

        // If successful, refresh list.
        FetchUserSuppliedTypes();
    }

    void FetchUserSuppliedTypes()
    {
        var templateUserDirectory = Singleton<TemplateManager>.Instance.GetOrCreateTemplateUserDirectory();

        // Every live button goes back to the pool before the folder scan, so the list is rebuilt
        // from scratch.
        foreach (var pair in _buttonsByPath)
        {
            _buttonPool.Release(pair.Value);
        }

        _buttonsByPath.Clear();

        foreach (var directory in Directory.GetDirectories(templateUserDirectory))
        {
            // Only subfolders that hold a Metadata.txt count as templates; all other folders are
            // ignored.
            if (File.Exists(Path.Combine(directory, "Metadata.txt")))
            {
                var button = _buttonPool.Get();
                // The label is the folder name passed through GetFileNameWithoutExtension, so a
                // folder named "Fire.v2" shows as "Fire".
                button.GetComponentInChildren<TMP_Text>().text = Path.GetFileNameWithoutExtension(directory);
                button.onClick.AddListener(() => { ShowSelectedType(directory); });
                _buttonsByPath[directory] = button;
            }
        }
    }

    private void ShowSelectedType(string directory)
    {
        // Loaded metadata is cached per folder; importing into a folder drops that folder's
        // cached entry.
        if (_loadedTemplates.TryGetValue(directory, out var loadedTemplate))
        {
            OnTemplateFinishedLoading(loadedTemplate);
            return;
        }

        // On a cache miss, the metadata is stored and shown only when TemplateManager invokes this
        // callback.
        TemplateManager.LoadTemplate(directory, metadata =>
        {
            _loadedTemplates[directory] = metadata;
            OnTemplateFinishedLoading(metadata);
        });

        // Both the cache hit and the callback use this: it fills the description, records the
        // selection and enables loading.
        void OnTemplateFinishedLoading(TemplateMetadata metadata)
        {
            descriptionField.text = CreateDescriptionText(metadata);
            _selectedTemplate = metadata;
            loadTemplateButton.interactable = true;
        }
    }

    string CreateDescriptionText(TemplateMetadata metadata)
    {
        string name = DisplayNameUtility.GetDisplayName(metadata.Type, metadata.Name);
        string typeName = GetTypeDisplayName(metadata.Type);

        var descriptionText = "<b>Name</b>: \n" + name + "\n\n" +
                              "<b>Type</b>: \n" + typeName + "\n";

        // Each optional section is added only when its collection is non-null and non-empty.
        // Assets and scripts show file names only, and key values show keys only.
        if (metadata.BundledAssets is { Count: > 0 })
        {
            descriptionText += "\n<b>Additional Files</b>:\n" +
                               string.Join('\n', metadata.BundledAssets.Select(Path.GetFileName)) + "\n";
        }

        if (metadata.BundledScripts is { Count: > 0 })
        {
            descriptionText += "\n<b>Ember Scripts</b>:\n" +
                               string.Join('\n', metadata.BundledScripts.Select(Path.GetFileName)) + "\n";
        }
        
        if (metadata.KeyVals is { Count: > 0 })
        {
            descriptionText += $"\n<b>Custom Key Values</b>:\n" +
                               string.Join('\n', metadata.KeyVals.Keys) + "\n";
        }

        return descriptionText;
    }

    static string GetTypeDisplayName(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return string.Empty;
        }

        // Strips the shared namespace prefix, then converts only the last segment;
        // "ValdeDor.Common.Assets.Types.Sparks.Config" becomes "Sparks." plus the display name for
        // "Config".
        var trimTypeName = typeName.Replace("ValdeDor.Common.Assets.Types.", string.Empty);
        // If no dot remains after trimming, LastIndexOf returns -1, so the whole string becomes
        // the base name and the prefix is empty.
        var typeNameIndex = trimTypeName.LastIndexOf('.');
        var baseName = trimTypeName[(typeNameIndex + 1)..];
        // The full, untrimmed type name is still passed for the lookup.
        var json5Name = DisplayNameUtility.GetDisplayName(typeName, baseName);

        return trimTypeName[..(typeNameIndex + 1)] + json5Name;
    }

    public void LoadTemplate()
    {
        if (_selectedTemplate == null || dialog == null)
        {
            return;
        }

        Singleton<TemplateManager>.Instance.OpenTemplate(_selectedTemplate);
        dialog.CloseDialog();
    }

    bool HasRequiredReferences()
    {
        // All six serialized references must be assigned.
        return dialog != null &&
               sparkTypeContentParent != null &&
               sparkTypePrefab != null &&
               importSparkAsTemplateButton != null &&
               loadTemplateButton != null &&
               descriptionField != null;
    }
}
