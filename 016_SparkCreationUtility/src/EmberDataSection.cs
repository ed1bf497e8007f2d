/*
 * Edits one kind of Ember script list for a spark: cause, effect or trait, as set by the row
 * prefab's script type. On build it checks each filled row's file and script, writes the script
 * names into the matching metadata array and queues the paths for bundling. On spark or template
 * load it rebuilds rows from that array, resolving each name back to a path already listed in the
 * window's supplemental scripts. When a template is saved under a new name, row paths that point
 * into the old template folder are moved to the new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Utilities;
using UnityEngine;

public class EmberDataSection : ToggleableDataSection
{
    
    /// <summary>
    /// Copied from the prefab row in Awake; it picks which metadata array this section reads and
    /// writes.
    /// </summary>
    public EmberDataRow.EmberScriptTypeEnum EmberScriptType;
    /// <summary>
    /// When false, build skips the file-exists check and passes false on to TryValidateScript.
    /// </summary>
    protected internal bool doCheckExists = true;

    protected override void Awake()
    {
        base.Awake();
        // A wrong prefab stops setup early, leaving EmberScriptType at its default and the save
        // handler unsubscribed.
        if (overrideRowPrefab is not EmberDataRow)
        {
            Debug.LogError($"{nameof(EmberDataSection)} cannot use a prefab with a row of type {overrideRowPrefab.GetType()}" +
                           $" instead of {nameof(EmberDataRow)}");
            return;
        }

        EmberScriptType = ((EmberDataRow)overrideRowPrefab).EmberScriptType;
        _window.OnTemplateSaved += OnTemplateSavedRetargetScripts;
    }

    protected override void OnSparkTypeLoaded(Type typeLoaded)
    {
        // This is an exact type match, so a subclass of Config does not force the section on.
        if (typeof(Config) == typeLoaded)
        {
            ForceEnable();
        }
    }
    
    void OnTemplateSavedRetargetScripts(string newTemplatePath, string oldTemplateName)
    {
        if (string.IsNullOrEmpty(oldTemplateName))
        {
            // Invalid old name.
            return;
        }

        // Example: new path "T/NewName" with old name "OldName" gives "T/OldName", and a row at
        // "T/OldName/hit.lua" becomes "T/NewName/hit.lua".
        var oldTemplatePath = Path.Combine(Path.GetDirectoryName(newTemplatePath), oldTemplateName);
        if (oldTemplatePath == newTemplatePath)
        {
            // Nothing to do here because the path. is the same.
            return;
        }

        // Empty rows are skipped because they have no path to move.
        foreach (var emberRow in AllDataRows.Where(x => !x.IsEmpty()).OfType<EmberDataRow>())
        {
            var previousFilePath = emberRow.GetFilePath();
            if (previousFilePath.Contains(oldTemplatePath))
            {
                var newFilePath = previousFilePath.Replace(oldTemplatePath, newTemplatePath);
                emberRow.SetFilePath(newFilePath);
                Debug.Log($"[Ember] Replacing old template path {previousFilePath} with new template path {newFilePath}");
            }
        }
    }

    protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
    {
        var errors = new List<string>();
        var causesList = new List<string>();
        var effectsList = new List<string>();
        var traitsList = new List<string>();

        // Errors are collected instead of returned at once, so one build reports every bad script;
        // failing rows are skipped.
        foreach (var emberRow in AllDataRows.Where(x => !x.IsEmpty()).OfType<EmberDataRow>())
        {
            if (doCheckExists && !File.Exists(emberRow.GetFilePath()))
            {
                errors.Add($"Ember script {emberRow.GetFileName()} does not exist.");
                Debug.LogError($"[Ember] Ember script {emberRow.GetFileName()} at path {emberRow.GetFilePath()} does not exist.");
                continue;
            }

            if (!emberRow.TryValidateScript(out var emberScriptError, doCheckExists))
            {
                errors.Add(emberScriptError);
                continue;
            }

            // Metadata keeps only the bare file name, which OnMetadataLoaded later matches back to
            // a full path.
            var name = Path.GetFileNameWithoutExtension(emberRow.GetFilePath());

            switch (EmberScriptType)
            {
                case EmberDataRow.EmberScriptTypeEnum.Cause:
                    causesList.Add(name);
                    break;
                case EmberDataRow.EmberScriptTypeEnum.Effect:
                    effectsList.Add(name);
                    break;
                case EmberDataRow.EmberScriptTypeEnum.Trait:
                    traitsList.Add(name);
                    break;
            }

            // Track this for bundling later.
            _window.SupplementalScripts.Add(emberRow.GetFilePath());
        }

        // Any error fails the build before metadata is written, although paths of rows that passed
        // are already in SupplementalScripts.
        if (errors.Count > 0)
        {
            return SparkBuildResult.Failed(string.Join('\n', errors));
        }

        // Now that everything is checked, add to metadata.
        switch (EmberScriptType)
        {
            case EmberDataRow.EmberScriptTypeEnum.Cause:
                // Only this section's array is replaced; the other two arrays are left untouched.
                _window.SparkMetadata.EmberCauses = causesList.ToArray();
                break;
            case EmberDataRow.EmberScriptTypeEnum.Effect:
                _window.SparkMetadata.EmberEffects = effectsList.ToArray();
                break;
            case EmberDataRow.EmberScriptTypeEnum.Trait:
                _window.SparkMetadata.EmberTraits = traitsList.ToArray();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return SparkBuildResult.Successful;
    }

    protected override void OnSparkLoaded(Spark spark)
    {
        OnMetadataLoaded(spark.Metadata);
    }

    protected override void OnTemplateLoaded(TemplateMetadata metadata)
    {
        OnMetadataLoaded(metadata);
    }

    void OnMetadataLoaded(SparkMetadata metadata)
    {
        // No copies for Ember.
        ClearAllRows();
        var availableScripts = EmberScriptType switch
        {
            EmberDataRow.EmberScriptTypeEnum.Cause => metadata.EmberCauses,
            EmberDataRow.EmberScriptTypeEnum.Effect => metadata.EmberEffects,
            EmberDataRow.EmberScriptTypeEnum.Trait => metadata.EmberTraits,
            _ => throw new ArgumentOutOfRangeException()
        };

        // A missing array loads as no rows.
        availableScripts ??= Array.Empty<string>();

        for (var index = 0; index < availableScripts.Length; index++)
        {
            var scriptName = availableScripts[index];
            // No copies for ember.
            var row = CreateNewRow();
            if (row is not EmberDataRow emberDataRow)
            {
                LogUtility.LogError($"Can't load Ember data into row of wrong type {row.GetType()}");
                // Stops the whole load; rows already created stay in place.
                return;
            }

            // Matches the file name without extension, ignoring case, so "onhit" finds
            // "Scripts/OnHit.lua". With no match the row is left without a path, so
            // SupplementalScripts must already hold the bundled paths when this runs.
            var match = _window.SupplementalScripts.FirstOrDefault(
                path => string.Equals(Path.GetFileNameWithoutExtension(path),
                    scriptName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(match))
            {
                emberDataRow.SetFilePath(match);
            }
        }
    }
}
