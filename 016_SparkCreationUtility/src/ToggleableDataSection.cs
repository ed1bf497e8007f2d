/*
 * Base section for a list of rows made from a prefab, where the user can toggle rows as selected
 * and delete them. Start wires the optional add and remove buttons. Selection events from each row
 * keep SelectedRows in step with AllDataRows. Build and the two load hooks throw here, so a
 * subclass must override them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.SparkCreationUtility.Sections;
using ValdeDor.SparkCreationUtility.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class ToggleableDataSection : SparkCreationUtilitySection
{
    [SerializeField]
    public ToggleableDataRow overrideRowPrefab;
    [SerializeField]
    public Transform rowHolderTransform;

    [Header("Controls (Optional)"), Space] 
    [SerializeField] protected Button addRowButton;
    [SerializeField] protected Button removeRowButton;

    /// <summary>
    /// Every row created and not yet removed, in creation order.
    /// </summary>
    protected internal readonly List<ToggleableDataRow> AllDataRows = new();
    protected readonly List<ToggleableDataRow> SelectedRows = new();

    private void Start()
    {
        // Either button may be unassigned; Unity's bool test also treats a destroyed button as
        // missing.
        if(addRowButton) 
            addRowButton.onClick.AddListener(OnAddRow);
        if(removeRowButton) 
            removeRowButton.onClick.AddListener(RemoveRows);
    }

    protected override void OnSparkTypeLoaded(Type typeLoaded)
    {
    }

    protected override void OnBatchModeChanged(bool isBatchMode)
    {
    }

    protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
    {
        throw new Exception("ToggleableDataSection should not be built with the base class");
    }

    protected override void OnSparkLoaded(Spark spark)
    {
        throw new Exception("ToggleableDataSection should not be loaded using the base class");
    }

    protected override void OnTemplateLoaded(TemplateMetadata metadata)
    {
        throw new Exception("ToggleableDataSection should not be loaded using the base class");
    }

    // This is a method for button presses
    public void OnAddRow()
    {
        CreateNewRow();
    }

    protected internal virtual ToggleableDataRow CreateNewRow()
    {
        var row = Instantiate(overrideRowPrefab, rowHolderTransform);
        // Each row reports its toggle state through OnSelected, which feeds SelectedRows.
        row.OnSelected += val => SelectText(row, val);
        row.gameObject.SetActive(true);
        AllDataRows.Add(row);
        return row;
    }

    public void RemoveRows()
    {
        // Gather all the inputs to remove
        var removeList = new List<ToggleableDataRow>();

        // Null or destroyed entries are skipped, and a row listed twice is destroyed only once.
        foreach (var selected in SelectedRows)
        {
            if(selected == null) 
                continue;

            if(removeList.Contains(selected))
                continue;
            
            removeList.Add(selected);
        }

        foreach (var remove in removeList)
        {
            AllDataRows.Remove(remove);
            Destroy(remove.gameObject);
        }

        SelectedRows.Clear();
    }

    /// <summary>
    /// Marks every row selected so RemoveRows destroys them; the final Clear also drops null
    /// entries that RemoveRows skipped.
    /// </summary>
    protected internal void ClearAllRows()
    {
        SelectedRows.Clear();
        SelectedRows.AddRange(AllDataRows);
        RemoveRows();
        AllDataRows.Clear();
    }

    private void SelectText(ToggleableDataRow row, bool isSelect)
    {
        // A null row is ignored, and the Contains check keeps each row listed at most once.
        if(row == null) 
            return;
        
        if (isSelect)
        {
            if(SelectedRows.Contains(row)) 
                return;
            
            SelectedRows.Add(row);
        }
        else
        {
            SelectedRows.Remove(row);
        }
    }
}
