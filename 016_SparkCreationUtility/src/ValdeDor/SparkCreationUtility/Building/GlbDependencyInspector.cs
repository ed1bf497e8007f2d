/*
 * Checks whether a GLB file needs any outside files. It reads only the 12-byte header and the
 * first chunk's JSON, then looks for buffer or image URIs that are neither blank nor data: URIs.
 * Structural problems throw InvalidDataException, and I/O or JSON parse errors reach the caller.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Text;

namespace ValdeDor.SparkCreationUtility.Building
{
    /// <summary>
    /// Reads GLB metadata without decoding geometry, textures, materials, or animations.
    /// </summary>
    public static class GlbDependencyInspector
    {
        private const uint GLB_MAGIC = 0x46546C67; // "glTF"
        private const uint GLB_VERSION = 2;
        private const uint JSON_CHUNK_TYPE = 0x4E4F534A; // "JSON"
        private const int HEADER_LENGTH = 12;
        private const int CHUNK_HEADER_LENGTH = 8;

        public static bool IsSelfContained(string sourcePath)
        {
            using var stream = File.OpenRead(sourcePath);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // The conditions short-circuit in order, so the three reads take magic, version and
            // declared total length in sequence, and only once the 20-byte minimum holds; the
            // declared length must equal the file size exactly.
            if (stream.Length < HEADER_LENGTH + CHUNK_HEADER_LENGTH ||
                reader.ReadUInt32() != GLB_MAGIC ||
                reader.ReadUInt32() != GLB_VERSION ||
                reader.ReadUInt32() != stream.Length)
                throw new InvalidDataException("The selected GLB has an invalid header.");

            var jsonLength = reader.ReadUInt32();
            // The first chunk must be JSON, and its length must fit in the bytes left after the 20
            // already read and within int.MaxValue, so the cast below cannot wrap.
            if (reader.ReadUInt32() != JSON_CHUNK_TYPE ||
                jsonLength > stream.Length - stream.Position ||
                jsonLength > int.MaxValue)
                throw new InvalidDataException("The selected GLB has an invalid JSON chunk.");

            var json = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes((int)jsonLength)));
            return !HasExternalUris(json["buffers"]) && !HasExternalUris(json["images"]);
        }

        private static bool HasExternalUris(JToken resources)
        {
            // A missing array means no resources. An entry with no uri, such as a buffer backed by
            // the binary chunk, counts as embedded, and so does a data: URI in any letter case.
            if (resources == null) return false;
            foreach (var resource in resources)
            {
                var uri = resource.Value<string>("uri");
                if (!string.IsNullOrWhiteSpace(uri) && !uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
