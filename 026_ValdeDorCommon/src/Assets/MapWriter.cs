/*
 * Writes a map into a directory as {guid}.json. The Map overload always serializes the live map
 * and overwrites; the Map.Json overload writes only when no file of that name exists, so an
 * existing map file is kept.
 */
using System.IO;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets
{
    public static class MapWriter
    {
        public static async Task Save(Map map, string pathToDir)
        {
            var mapName = map.Guid.ToString();
            var mapFileName = Path.Combine(pathToDir, $"{mapName}.json");
            var mapJson = Json.Serialize(new Map.Json(map));
            await File.WriteAllTextAsync(mapFileName, mapJson);
        }

        public static async Task Save(Map.Json map, string pathToDir)
        {
            var mapName = map.Guid.ToString();
            var mapFileName = Path.Combine(pathToDir, $"{mapName}.json");
            if (!File.Exists(mapFileName))
            {
                var mapJson = Json.Serialize(map);
                await File.WriteAllTextAsync(mapFileName, mapJson);
            }
        }
    }
}
