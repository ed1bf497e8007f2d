/*
 * Spark metadata for a template that adds the model viewer mode and whether a model is required.
 * The bundled asset and script lists are left out of JSON, and a string converts to this type
 * implicitly by deserialization.
 */
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Controls;
using Newtonsoft.Json;

namespace ValdeDor.SparkCreationUtility.Utilities
{
    public class TemplateMetadata : SparkMetadata
    {
        [JsonIgnore] public List<string> BundledAssets;
        [JsonIgnore] public List<string> BundledScripts;

        public ModelViewerControl.ModelViewerMode ModelType;
        public bool RequireModel = true;

        public static implicit operator TemplateMetadata(string json) =>
            Json.Deserialize<TemplateMetadata>(json);
    }
}
