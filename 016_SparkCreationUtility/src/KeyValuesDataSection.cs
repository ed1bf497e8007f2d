/*
 * Copies free-form key/value rows into a spark's metadata on build, and on spark or template load
 * rebuilds the rows from that metadata, skipping GrabPoint keys.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Utilities;

public class KeyValuesDataSection : ToggleableDataSection
{
    protected override SparkBuildResult OnSparkBuild(SparkifyDialog window)
    {
        var dict = AllDataRows.Where(row => !row.IsEmpty()).OfType<ToggleableKeyValueRow>()
            .Select(row => row.GetKeyValuePair());
        foreach (var pair in dict)
        {
            // Indexer assignment overwrites existing keys, so a later row with a repeated key
            // wins.
            window.SparkMetadata.KeyVals[pair.Key] = pair.Value;
        }

        return SparkBuildResult.Successful;
    }

    protected override void OnSparkLoaded(Spark spark)
    {
        OnLoad(spark.Metadata, true);
    }

    protected override void OnTemplateLoaded(TemplateMetadata metadata)
    {
        OnLoad(metadata, true);
    }
    
    void OnLoad(SparkMetadata metadata, bool fillValues)
    {
        ClearAllRows();
        // The GrabPoint test is a case-sensitive substring check on each key.
        foreach (var keyVal in metadata.KeyVals)
        {
            // We handle grab points specially.
            if (keyVal.Key.Contains("GrabPoint"))
            {
                continue;
            }

            var row = CreateNewRow();
            if (row is not ToggleableKeyValueRow keyValRow)
            {
                LogUtility.LogError($"Can't load key value into row of wrong type {row.GetType()}");
                return;
            }
            // Both callers pass true, so values are always filled in.
            keyValRow.SetKeyValuePair(keyVal.Key, fillValues ? keyVal.Value : string.Empty);
        }
    }
}
