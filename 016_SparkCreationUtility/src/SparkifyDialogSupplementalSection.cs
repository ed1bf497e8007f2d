/*
 * Keeps a list of extra files picked through a file browser, shows each as a toggleable row in a
 * scroll area, and copies them into a new spark's Assets folder. The Add button opens the browser
 * at the path given to SetPath and adds a row for each path not already listed. Toggling rows
 * builds a selection that the Remove button uses to drop those paths and destroy their rows. The
 * set of displayed paths is what CopySupplemental and GetSupplementalFiles both read; _basePath
 * stays null until SetPath is called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.Files;
using UnityEngine;
using UnityEngine.UI;

public class SparkifyDialogSupplementalSection : MonoBehaviour
{
    [SerializeField] private ToggleableSelectText supplementalAssetPrefab;
    [SerializeField] private Transform scrollContent;

    [SerializeField] private Button _addButton;
    [SerializeField] private Button _removeButton;

    /// <summary>
    /// Rows whose toggle is currently on; this set changes only through the listener attached to
    /// each row in OnAddSupplemental.
    /// </summary>
    private HashSet<ToggleableSelectText> _selectedText = new();
    /// <summary>
    /// Full file paths on display; each row's text is set to its path, which is how removal finds
    /// the matching entry here.
    /// </summary>
    private HashSet<string> _filesDisplayed = new();
    
    private string _basePath;

    public void SetPath(string val)
    {
        _basePath = val;
    }

    /// <summary>
    /// Listeners are added here and removed in OnDisable, so repeated enable cycles never stack
    /// duplicate handlers.
    /// </summary>
    private void OnEnable()
    {
        _addButton.onClick.AddListener(OnAddSupplemental);
        _removeButton.onClick.AddListener(OnRemoveSupplemental);
    }

    private void OnDisable()
    {
        _addButton.onClick.RemoveListener(OnAddSupplemental);
        _removeButton.onClick.RemoveListener(OnRemoveSupplemental);
    }

    public void CopySupplemental(string newSparkPath)
    {
        var assetsDir = Directory.CreateDirectory(Path.Combine(newSparkPath, "Assets"));
        foreach (var filepath in _filesDisplayed)
        {
            // Files are copied flat by name, so two sources with the same file name collide, and
            // an existing target is overwritten by the later copy.
            File.Copy(filepath, Path.Combine(assetsDir.FullName, Path.GetFileName(filepath)), true);
        }
    }
    
    void OnAddSupplemental()
    {
        var filepaths = FileBrowser.OpenFiles(_basePath, "Supplemental Asset");
        
        if (filepaths == null)
        {
            return;
        }

        // Blank entries are dropped before both the row loop and AddRange, so they get neither a
        // row nor a place in the set.
        filepaths = filepaths.Where(x => !string.IsNullOrEmpty(x)).ToArray();
       
        foreach (var filepath in filepaths)
        {
            if (!_filesDisplayed.Contains(filepath))
            {
                var supplementalPathEntry = Instantiate(supplementalAssetPrefab, scrollContent, false);
                supplementalPathEntry.Text.text = filepath;
                // The lambda captures this row, so its toggle passes that row to SelectText.
                supplementalPathEntry.onValueChanged.AddListener((bool val) =>
                {
                    SelectText(supplementalPathEntry, val);
                });
                supplementalPathEntry.gameObject.SetActive(true);   
            }
        }
        
        _filesDisplayed.AddRange(filepaths);
    }

    void SelectText(ToggleableSelectText textComponent, bool isSelect)
    {
        if (isSelect)
        {
            _selectedText.Add(textComponent);
        }
        else
        {
            _selectedText.Remove(textComponent);
        }
    }

    void OnRemoveSupplemental()
    {
        // The loop only reads _selectedText, and the set is emptied afterwards in one step; Unity
        // destroys the row objects at the end of the frame.
        foreach (ToggleableSelectText selectedTextComponent in _selectedText)
        {
            _filesDisplayed.Remove(selectedTextComponent.Text.text);
            Destroy(selectedTextComponent.gameObject);
        }
        _selectedText.Clear();
    }

    /// <summary>
    /// Returns the live set rather than a copy, so later adds and removes show through it.
    /// </summary>
    public IReadOnlyCollection<string> GetSupplementalFiles()
    {
        return _filesDisplayed;
    }
}
