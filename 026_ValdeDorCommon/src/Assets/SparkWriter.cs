/*
 * Writes a spark into a directory as JSON named by its GuidInstance, so each instance gets its own
 * file. The Spark overload serializes the live spark and the Spark.Json overload writes the stored
 * form; both overwrite an existing file.
 */
using System.IO;
using System.Threading.Tasks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets
{
    public static class SparkWriter
    {
        public static async Task Save(Types.Sparks.Spark spark, string pathToDir)
        {
            var name = spark.GuidInstance.ToString();
            var fileName = Path.Combine(pathToDir, $"{name}.json");
            var json = Json.Serialize(new Types.Sparks.Spark.Json(spark));
            await File.WriteAllTextAsync(fileName, json);
        }
        
        public static async Task Save(Types.Sparks.Spark.Json spark, string pathToDir)
        {
            var name = spark.GuidInstance.ToString();
            var fileName = Path.Combine(pathToDir, $"{name}.json");
            var json = Json.Serialize(spark);
            await File.WriteAllTextAsync(fileName, json);
        }
    }
}
