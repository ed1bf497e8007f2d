/*
 * Validates subgraph JSON before turning it into a SerializedContainedSubgraph. The text is first
 * parsed into a JObject to inspect the SchemaVersion property. Only a document that declares
 * integer version 1 under that exact name is deserialized in full. A failure returns a message, a
 * rejection kind and a short failure code, and the shorter overloads discard the last of these.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modals.Retargeting.DataStructures
{
    public static class SubgraphSerializer
    {
        public static bool TryDeserialize(string json, out SerializedContainedSubgraph subgraph, out string error)
        {
            return TryDeserialize(json, out subgraph, out error, out _);
        }

        public static bool TryDeserialize(string json, out SerializedContainedSubgraph subgraph, out string error,
            out ContentRejectionKind rejectionKind)
        {
            return TryDeserialize(json, out subgraph, out error, out rejectionKind, out _);
        }

        public static bool TryDeserialize(string json, out SerializedContainedSubgraph subgraph, out string error,
            out ContentRejectionKind rejectionKind, out string failureCode)
        {
            subgraph = null;
            error = string.Empty;
            rejectionKind = ContentRejectionKind.None;
            // Default code, kept for parse errors, exceptions and a null result.
            failureCode = "MalformedSubgraph";

            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Subgraph JSON is empty.";
                failureCode = "EmptySubgraph";
                return false;
            }

            try
            {
                using (var stringReader = new StringReader(json))
                using (var reader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None })
                {
                    // Duplicate property names throw here, which ends in the catch below with
                    // MalformedSubgraph.
                    var root = JObject.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });

                    // Bad Content classification must be based on parsed data,
                    // before serializer casing assumptions or non-version shape errors.
                    var versionToken = root["SchemaVersion"];

                    // When no property matches SchemaVersion in any letter case, the content is
                    // marked malformed. The exact-case lookup then fails as well, so this case
                    // always ends as MissingSubgraphVersion.
                    if (!root.Properties().Any(property => string.Equals(property.Name, nameof(SerializedContainedSubgraph.SchemaVersion), StringComparison.OrdinalIgnoreCase)))
                    {
                        rejectionKind = ContentRejectionKind.MalformedContent;
                    }

                    // For example, "schemaversion": 1 on its own passes the check above but has no
                    // exact-case token, giving InvalidSubgraphVersion with no rejection kind.
                    // "SchemaVersion": "1" fails the integer test the same way.
                    if (!PackageSchema.HasUnambiguousVersionProperty(root, nameof(SerializedContainedSubgraph.SchemaVersion)) || versionToken == null || versionToken.Type != JTokenType.Integer)
                    {
                        error = "Subgraph must explicitly declare integer SchemaVersion 1 without case-insensitive duplicate version properties.";
                        failureCode = rejectionKind == ContentRejectionKind.MalformedContent ? "MissingSubgraphVersion" : "InvalidSubgraphVersion";
                        return false;
                    }

                    var version = versionToken.Value<long>();
                    if (version != 1)
                    {
                        // For example, 2 gives NewerSchema, while 0 gives UnsupportedOlderSchema.
                        rejectionKind = version > 1
                            ? ContentRejectionKind.NewerSchema
                            : ContentRejectionKind.UnsupportedOlderSchema;
                        error = $"Subgraph schema version {version} is unsupported; expected 1.";
                        failureCode = "UnsupportedSubgraphVersion";
                        return false;
                    }

                    // The full deserializer reads the original text again; the JObject only served
                    // the version checks.
                    subgraph = Json.Deserialize<SerializedContainedSubgraph>(json);
                    if (subgraph == null)
                    {
                        error = "Subgraph JSON could not be deserialized.";
                        return false;
                    }

                    // On success, error is empty and rejectionKind is None.
                    failureCode = string.Empty;
                    return true;
                }
            }
            catch (Exception exception)
            {
                error = $"Subgraph JSON could not be read: {exception.Message}";
                return false;
            }
        }
    }
}
