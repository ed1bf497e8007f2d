/*
 * Turns the rows of a toggleable data section into supplemental file paths. Building appends the
 * path of each non-empty SupplementalDataRow to the dialog's SupplementalFiles. Loading a spark or
 * template clears all rows and makes one row per bundled asset path.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Utilities;

public class SupplementalDataSection : ToggleableDataSection
{
    protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
    {
        // Paths are appended, so entries already in the dialog's list stay; empty rows are dropped
        // first, and rows of other types are skipped silently.
        window.SupplementalFiles.AddRange(AllDataRows
            .Where(x => !x.IsEmpty())
            .OfType<SupplementalDataRow>()
            .Select(x => x.GetFilePath())
            .ToList());

        return SparkBuildResult.Successful;
    }

    protected override void OnSparkLoaded(Spark spark)
    {
        ClearAllRows();
        // A null asset list is treated as empty, leaving no rows.
        foreach (var filePath in spark.BundledAssets ?? Enumerable.Empty<string>())
        {
            var row = CreateNewRow();
            // If the prefab does not give a SupplementalDataRow, loading stops at the first path:
            // that row stays blank and later paths are not loaded.
            if (row is not SupplementalDataRow supplementalDataRow)
            {
                LogUtility.LogError($"Can't load supplemental data into row of wrong type {row.GetType()}");
                return;
            }
            supplementalDataRow.SetFilePath(filePath);
        }
    }

    protected override void OnTemplateLoaded(TemplateMetadata metadata)
    {
        ClearAllRows();
        // Same as spark loading, but reading the template's bundled asset list.
        foreach (var filePath in metadata.BundledAssets ?? Enumerable.Empty<string>())
        {
            var row = CreateNewRow();
            if (row is not SupplementalDataRow supplementalDataRow)
            {
                LogUtility.LogError($"Can't load supplemental data into row of wrong type {row.GetType()}");
                return;
            }
            supplementalDataRow.SetFilePath(filePath);
        }
    }
}
