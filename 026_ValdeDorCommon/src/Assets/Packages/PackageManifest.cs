using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ValdeDor.Common.Assets.Packages
{
    public enum PackageMemberRequirement
    {
        Required,
        /// <summary>
        /// Optional members are read only from Book packages that preserve them for a later save.
        /// </summary>
        Optional
    }

    public sealed class PackageMemberDeclaration
    {
        [JsonProperty(Required = Required.Always)]
        public string Path { get; set; }

        [JsonProperty(Required = Required.Always)]
        public PackageMemberRequirement Requirement { get; set; }
    }

    /// <summary>
    /// The root Manifest.json of a package: its format, the schema it was written with, the
    /// capabilities a reader needs and every other member of the archive, in ordinal order.
    /// </summary>
    public sealed class PackageManifest
    {
        public const int CURRENT_SCHEMA_VERSION = 1;

        [JsonProperty(Required = Required.Always)]
        public PackageFormat PackageFormat { get; set; }

        [JsonProperty(Required = Required.Always)]
        public int SchemaVersion { get; set; } = CURRENT_SCHEMA_VERSION;

        [JsonProperty(Required = Required.Always)]
        public int MinimumReaderSchemaVersion { get; set; } = CURRENT_SCHEMA_VERSION;

        [JsonProperty(Required = Required.Always)]
        public List<string> RequiredCapabilities { get; set; } = new List<string>();

        [JsonProperty(Required = Required.Always)]
        public List<PackageMemberDeclaration> Members { get; set; } = new List<PackageMemberDeclaration>();
    }

    public static class PackageManifestJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Error,
            Converters = { new StringEnumConverter { AllowIntegerValues = false } },
            Formatting = Formatting.Indented
        };

        public static string Serialize(PackageManifest manifest) =>
            JsonConvert.SerializeObject(manifest, Settings);

        /// <summary>
        /// Strict: duplicate or unknown properties, a missing property, a null list or an
        /// unknown format name make the manifest malformed. Null member entries are let through
        /// for admission to report.
        /// </summary>
        public static bool TryDeserialize(string json, out PackageManifest manifest, out string error)
        {
            manifest = null;
            error = string.Empty;
            try
            {
                using var reader = new JsonTextReader(new StringReader(json ?? string.Empty))
                    { DateParseHandling = DateParseHandling.None };
                var root = JToken.ReadFrom(reader, new JsonLoadSettings
                    { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }) as JObject;
                if (root == null)
                {
                    error = "Manifest.json must hold a JSON object.";
                    return false;
                }

                manifest = root.ToObject<PackageManifest>(JsonSerializer.Create(Settings));
                if (manifest?.RequiredCapabilities == null || manifest.Members == null)
                {
                    manifest = null;
                    error = "Manifest.json must declare RequiredCapabilities and Members lists.";
                    return false;
                }
                return true;
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException)
            {
                manifest = null;
                error = $"Manifest.json is malformed: {exception.Message}";
                return false;
            }
        }
    }
}
