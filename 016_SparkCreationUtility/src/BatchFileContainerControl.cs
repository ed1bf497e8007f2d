/*
 * Keeps a list of file paths with no repeats and shows each path as a selectable UI row. Paths
 * come from the file and folder browser buttons; folder picks are expanded recursively and
 * filtered by extension before they reach AddNewRows. Toggling a row adds it to or removes it from
 * the selection set, and RemoveRows destroys every row in that set. ClearRows and the extension
 * purge work by filling that set first and then reusing RemoveRows. The path set, the row set and
 * the selection set must change together so that GetFiles matches the rows on screen.
 */
using System.Collections.Generic;
using UnityEngine;
using ValdeDor.SparkCreationUtility.Controls;
using System.IO;
using UnityEngine.UI;
using ValdeDor.Common.Utilities;
using System.Linq;
using Debug = UnityEngine.Debug;

public class BatchFileContainerControl : MonoBehaviour
{
    [SerializeField] public FileBrowserButton addButton;
    [Tooltip("Optional")]
    [SerializeField] public FileBrowserButton addFolderButton;
    [SerializeField] public Button removeButton;
    
    [Space]
    [SerializeField] public ToggleableSelectText overrideRowPrefab;
    [SerializeField] public Transform rowHolderTransform;

    /// <summary>
    /// Keyed by each row's text. AddNewRows uses it to reject repeat paths, and GetFiles reads from
    /// it.
    /// </summary>
    HashSet<string> _addedObjectNames = new HashSet<string>();

    HashSet<ToggleableSelectText> _selectedRows = new HashSet<ToggleableSelectText>();
    HashSet<ToggleableSelectText> _allRows = new HashSet<ToggleableSelectText>();

    void Awake()
    {
        if (addButton != null)
        {
            addButton.OnFileBrowserMultiselectClosed += AddNewRows;
        }

        if (removeButton != null)
        {
            removeButton.onClick.AddListener(RemoveRows);
        }

        if (addFolderButton != null)
        {
            addFolderButton.OnFileBrowserMultiselectClosed += AddAllFilesInFolders;
        }
    }
    
    /// <summary>
    /// Drops null or empty entries, which AddNewRows can still store when a batch mixes them with
    /// real paths. HashSet enumeration order is unspecified, so the list order is not guaranteed.
    /// </summary>
    public List<string> GetFiles()
    {
        return _addedObjectNames.Where(x => !string.IsNullOrEmpty(x)).ToList();
    }

    /// <summary>
    /// Create a row component for each file loaded
    /// </summary>
    public void AddNewRows(string[] files)
    {
        if (files == null || files.Length == 0 || files.All(string.IsNullOrEmpty))
        {
            return;
        }
        
        foreach (var file in files)
        {
            // This also catches repeats within the same batch, because each path is recorded as
            // soon as its row is made.
            if (_addedObjectNames.Contains(file))
            {
                Debug.LogWarning("Can't add object of same type already added.");
                continue;
            }

            var row = Instantiate(overrideRowPrefab, rowHolderTransform, false);
            row.Text.text = file;
            // The lambda captures this row, so its toggle updates the selection only for itself.
            row.onValueChanged.AddListener((val) => { SelectText(row, val); });
            row.gameObject.SetActive(true);

            _addedObjectNames.Add(file);
            _allRows.Add(row);
        }
    }

    /// <summary>
    /// Delete all the rows with files currently selected.
    /// </summary>
    public void RemoveRows()
    {
        foreach (var row in _selectedRows)
        {
            // The row's text is the key that frees the path so it can be added again.
            _addedObjectNames.Remove(row.Text.text);

            _allRows.Remove(row);
            Destroy(row.gameObject);
        }

        _selectedRows.Clear();
    }

    public void ClearRows()
    {
        _selectedRows.Clear();
        // Every row is selected first so that RemoveRows destroys them all; both sets are then
        // cleared of anything it left behind.
        foreach (var row in _allRows)
        {
            _selectedRows.Add(row);
        }

        RemoveRows();

        _addedObjectNames.Clear();
        _allRows.Clear();
    }

    void SelectText(ToggleableSelectText row, bool isSelect)
    {
        if (isSelect)
        {
            _selectedRows.Add(row);
        }
        else
        {
            _selectedRows.Remove(row);
        }
    }

    void AddAllFilesInFolders(string[] folders)
    {
        // if user canceled
        if (folders == null || folders.Length == 0)
        {
            return;
        }
        var allFiles = new List<string>();
        foreach (var folder in folders)
        {
            // Folders that no longer exist are skipped without a message.
            if (Directory.Exists(folder))
            {
                // use folder button if available else fall back to general
                var filters = addFolderButton != null ? addFolderButton.GetFilters() : addButton != null ? addButton.GetFilters() : new string[0];
                // Filters apply only when they are non-empty; with none, every file is kept.
                // Matching is a case-sensitive suffix test, so the filter ".png" keeps "a/b.png"
                // but not "a/B.PNG".
                allFiles.AddRange(Directory.EnumerateFiles(folder, "*.*", new EnumerationOptions
                {
                    RecurseSubdirectories = true
                }).Where(file =>
                    filters is not { Length: > 0 } || filters.Any(file.EndsWith)));
            }
        }
        // Distinct removes paths found through overlapping picks, such as a folder and its own
        // subfolder, before they can log duplicate warnings.
        AddNewRows(allFiles.Distinct().ToArray());
    }

    public void SetFilters(params string[] filters)
    {
        if (addButton != null)
        {
            addButton.SetFilters(filters);
        }

        if (addFolderButton != null)
        {
            addFolderButton.SetFilters(filters);
        }

        // Purging after the filter change drops rows whose paths no longer match.
        PurgeMismatchedEntries(filters);
    }

    void PurgeMismatchedEntries(string[] filters)
    {
        // Null or empty filters accept every path, so nothing is purged.
        if (filters is not { Length: > 0 })
        {
            return;
        }

        var mismatchedRows = _allRows.Where(x => !filters.Any(x.Text.text.EndsWith));
        // Any selection the user had is discarded. AddRange consumes the lazy query before
        // RemoveRows edits _allRows. Example: filters {".png"} with rows "a.png" and "b.txt"
        // removes only "b.txt".
        _selectedRows.Clear();
        _selectedRows.AddRange(mismatchedRows);
        RemoveRows();
    }
}
