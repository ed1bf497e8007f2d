/*
 * Keeps an editable list of spark element type names, either traits, causes or effects as chosen
 * by PopulatedElement, shown as rows of toggleable text. On Start it finds every type assignable
 * to the matching base type, shortens each name, and fills the auto-complete combo box. The
 * shortened-to-full map built there is shared by loading and building. Loading a spark or template
 * destroys all rows and makes one per stored name, shown in short form where the map has it.
 * Building writes the full names of all rows back into the dialog's metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Sections;
using ValdeDor.SparkCreationUtility.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

public class SparkElementOverrideSection : SparkCreationUtilitySection
{
    [SerializeField]
    internal SparkChosenElement PopulatedElement;

    [SerializeField]
    public ToggleableSelectText overrideRowPrefab;
    [SerializeField]
    public Transform rowHolderTransform;

    [SerializeField]
    private AutoCompleteComboBox autoCompleteComboBox;

    internal enum SparkChosenElement
    {
        Traits,
        Causes,
        Effects
    }

    /// <summary>
    /// Holds the text of every live row; it is used to refuse duplicates and is the source list for
    /// building, so CreateNewRowObject and RemoveRows update it together with _allRows.
    /// </summary>
    private HashSet<string> _addedObjectNames = new();
    private HashSet<ToggleableSelectText> _selectedRows = new();
    private HashSet<ToggleableSelectText> _allRows = new();
    /// <summary>
    /// Filled on the first gather and then reused, so a later call with a different T still gets
    /// the first set.
    /// </summary>
    private HashSet<string> _typesFetched;
    /// <summary>
    /// Empty until GetTypes runs; until then every name passes through loading and building
    /// unchanged.
    /// </summary>
    private Dictionary<string, string> _shortenedNamesToTypeNames = new();

    public void AddNewRow()
    {
        if (!autoCompleteComboBox)
        {
            return;
        }

        // When the combo box reports no valid option, nothing is added and the raw typed text is
        // logged instead.
        if (!autoCompleteComboBox.FetchValidOption(out string selectedType))
        {
            LogUtility.LogError($"Can't add {PopulatedElement} with the name {autoCompleteComboBox.Text}");
            return;
        }

        // Duplicates are matched by exact display string.
        if (_addedObjectNames.Contains(selectedType))
        {
            Debug.LogWarning("Can't add object of same type already added.");
            return;
        }

        CreateNewRowObject(selectedType);
    }

    private void CreateNewRowObject(string selectedItem)
    {
        // Passing false for worldPositionStays places the row by its prefab's local transform
        // under the holder.
        var row = Instantiate(overrideRowPrefab, rowHolderTransform, false);
        row.Text.text = selectedItem;
        // Toggling a row adds it to or drops it from _selectedRows, which is the set RemoveRows
        // acts on.
        row.onValueChanged.AddListener(val => SelectText(row, val));
        row.gameObject.SetActive(true);

        _allRows.Add(row);
        _addedObjectNames.Add(selectedItem);
    }

    public void RemoveRows()
    {
        // Each selected row's text is taken out of the name set before the row object is
        // destroyed.
        foreach (var selected in _selectedRows)
        {
            _addedObjectNames.Remove(selected.Text.text);
            _allRows.Remove(selected);
            Destroy(selected.gameObject);
        }

        _selectedRows.Clear();
    }

    protected override void OnSparkTypeLoaded(Type typeLoaded)
    {
    }

    protected override void OnBatchModeChanged(bool isBatchMode)
    {
    }

    protected override void OnSparkLoaded(Spark spark)
    {
        LoadMetadata(spark.Metadata);
    }

    protected override void OnTemplateLoaded(TemplateMetadata metadata)
    {
        LoadMetadata(metadata);
    }

    private void LoadMetadata(SparkMetadata metadata)
    {
        _addedObjectNames.Clear();
        // Every row is marked selected so RemoveRows destroys them all; a copy is used because
        // RemoveRows removes from _allRows while enumerating _selectedRows.
        _selectedRows = _allRows.ToHashSet();
        RemoveRows();

        // An enum value outside the three cases throws instead of loading an empty list.
        var elements = PopulatedElement switch
        {
            SparkChosenElement.Traits => metadata.Traits,
            SparkChosenElement.Causes => metadata.Causes,
            SparkChosenElement.Effects => metadata.Effects,
            _ => throw new ArgumentOutOfRangeException()
        };

        // Inverts the short-to-full map so stored full names can be shown short; if two short
        // names held the same full name, only the first one met is kept.
        var namesToTypeNames = new Dictionary<string, string>();
        foreach (var kvp in _shortenedNamesToTypeNames)
        {
            if (!namesToTypeNames.ContainsKey(kvp.Value))
            {
                namesToTypeNames[kvp.Value] = kvp.Key;
            }
        }
        
        foreach (var name in elements)
        {
            // For example, a stored "A.Types.B" is shown as "B" once the map holds it; a name the
            // map lacks is shown exactly as stored.
            var convertedName = namesToTypeNames.GetValueOrDefault(name, name);
            CreateNewRowObject(convertedName);
        }
    }

    protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
    {
        // Each row text is turned back into its full type name, and text with no mapping is
        // written as is; the order follows HashSet enumeration.
        var elementList = _addedObjectNames.Select(x => _shortenedNamesToTypeNames.GetValueOrDefault(x, x))
            .ToArray();
        switch (PopulatedElement)
        {
            case SparkChosenElement.Traits:
                window.SparkMetadata.Traits = elementList;
                break;
            case SparkChosenElement.Causes:
                window.SparkMetadata.Causes = elementList;
                break;
            case SparkChosenElement.Effects:
                window.SparkMetadata.Effects = elementList;
                break;
            default:
                var errorString = $"Could not apply overrides for spark element {PopulatedElement}";
                Debug.LogError(errorString);
                return SparkBuildResult.Failed(errorString);
        }

        return SparkBuildResult.Successful;
    }

    private void SelectText(ToggleableSelectText row, bool isSelect)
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

    protected virtual void Start()
    {
        // This text is removed from every full type name before the name is cut to its last
        // segment.
        var replacedString = "Types";
        
        switch (PopulatedElement)
        {
            case SparkChosenElement.Traits:
                GatherTypesAndPopulateCombobox<Trait>(replacedString);
                break;
            case SparkChosenElement.Causes:
                // Causes leave out types also assignable to Effect, and effects leave out types
                // also assignable to Modifier.
                GatherTypesAndPopulateCombobox<Cause>(replacedString, typeof(Effect));
                break;
            case SparkChosenElement.Effects:
                GatherTypesAndPopulateCombobox<Effect>(replacedString, typeof(Modifier));
                break;
            default:
                GatherTypesAndPopulateCombobox<Spark>(replacedString);
                break;
        }   
    }

    protected void GatherTypesAndPopulateCombobox<T>(string replacedNamespace = "", params Type[] excludedAssignables)
    {
        if (!autoCompleteComboBox.Initialized)
        {
            Debug.LogError("Auto Complete is not initialized.");
            return;
        }

        autoCompleteComboBox.ClearItems();

        // Only the first call scans assemblies and rebuilds the name map.
        _typesFetched ??= GetTypes(typeof(T), replacedNamespace, true, excludedAssignables);
        autoCompleteComboBox.AddItem(_typesFetched);
    }

    private HashSet<string> GetTypes(Type type, string replacedString = "", bool truncateName = true,
        Type[] excludedAssignables = null)
    {
        // Every assembly loaded in the current domain is scanned.
        var x = AppDomain.CurrentDomain
            .GetAssemblies()
            .SelectMany(x => x.GetTypes());

        // The base type itself and abstract subtypes pass; only types with open generic parameters
        // are dropped.
        x = x.Where(t => type.IsAssignableFrom(t) && !t.ContainsGenericParameters);

        if (excludedAssignables != null)
        {
            foreach (var excludedType in excludedAssignables)
            {
                // Each excluded type adds its own filter; the foreach variable is per iteration,
                // so each lambda keeps its own type.
                x = x.Where(t => !excludedType.IsAssignableFrom(t));
            }
        }
        
        // y keeps the full ToString names, and the Zip below pairs them with output item by item.
        var y = x.Select(x => x.ToString());

        // Replace string
        var output = string.IsNullOrEmpty(replacedString) ? y : y.Select(x => x.Replace(replacedString, ""));

        // Example: "A.Types.B" becomes "A..B" after the replace and then "B" after the last dot;
        // Replace removes every occurrence, so "FooTypes" also becomes "Foo".
        if (truncateName)
        {
            output = output.Select(x =>
            {
                var lastDotIndex = x.LastIndexOf('.');
                return lastDotIndex >= 0 && lastDotIndex + 1 <= x.Length
                    ? x.Substring(lastDotIndex + 1)
                    : x;
            });
        }

        // Types that truncate to the same short name, for example the same class name in two
        // namespaces, share one entry; the first one met wins.
        _shortenedNamesToTypeNames = output.Zip(y, (key, val) => new { key, val })
            .GroupBy(kvp => kvp.key)
            .ToDictionary(g => g.Key, g => g.First().val);
        
        // Short names that collide collapse to one combo entry, matching the single map entry for
        // that key.
        return output.ToHashSet();
    }
}
