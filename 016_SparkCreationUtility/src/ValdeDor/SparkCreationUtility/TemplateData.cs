/*
 * A singleton ScriptableObject holding the built-in template tree, parsed from a JSON TextAsset
 * with Newtonsoft.Json. Init deserializes the asset into TemplateData and keeps its Templates
 * list. GetTemplates, GetTemplate and GetParentTemplateName all read that list to drive the
 * template grids. The nested classes mirror the JSON shape: top-level TemplateItem entries, each
 * holding a recursive list of Subtype entries.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.SparkCreationUtility
{
    [CreateAssetMenu(menuName = "ValdeDor/Spark Built-in Templates", fileName = "New Template Data")]
    public class TemplateDataSO : SingletonScriptableObject<TemplateDataSO>
    {
        [SerializeField] private TextAsset _jsonTemplateData;
        /// <summary>
        /// Editor-side mirror of the JSON text, refreshed in OnValidate, for reading the data in a
        /// large text area.
        /// </summary>
        [TextArea(25, 200)] public string _jsonPreviewData;

        public List<TemplateItem> BuiltInTemplatesList => _builtInTemplatesList;
        private List<TemplateItem> _builtInTemplatesList;

        private void OnValidate()
        {
            _jsonPreviewData = _jsonTemplateData != null ? _jsonTemplateData.text : null;
        }

        /// <summary>
        /// ContextMenu lets Init be rerun from the inspector after the JSON asset changes.
        /// </summary>
        [ContextMenu("Reload Templates")]
        protected override void Init()
        {
            var deserializedData = JsonConvert.DeserializeObject<TemplateData>(_jsonTemplateData.text);
            _builtInTemplatesList = deserializedData.Templates;
        }

        internal TemplateItem GetTemplate(string targetTemplateName)
        {
            // Searches top-level templates and their direct subtypes only, and returns the first
            // match in list order. A matching subtype comes back as a new TemplateItem with the
            // same fields, sharing its Subtypes list, so callers handle one type for both levels.
            // No match returns null.
            foreach (var template in _builtInTemplatesList)
            {
                if (template.TemplateName == targetTemplateName) return template;

                if (template.Subtypes == null) continue;
                foreach (var subtype in template.Subtypes)
                {
                    if (subtype.TemplateName != targetTemplateName) continue;

                    return new TemplateItem()
                    {
                        TemplateName = subtype.TemplateName,
                        Description = subtype.Description,
                        SparkBaseType = subtype.SparkBaseType,
                        Subtypes = subtype.Subtypes
                    };
                }
            }

            return null;
        }

        internal string GetParentTemplateName(string targetTemplateName)
        {
            // Returns the top-level template whose direct subtypes include the name. A top-level
            // name or an unknown one gives null, which the grids treat as going back to the top
            // level.
            foreach (var template in _builtInTemplatesList)
            {
                if (template.Subtypes == null) continue;
                
                foreach (var subtype in template.Subtypes)
                {
                    if (subtype.TemplateName == targetTemplateName)
                    {
                        return template.TemplateName;
                    }
                }
            }

            return null;
        }

        internal List<TemplateItem> GetTemplates()
        {
            // Returns a new list, so callers cannot change the stored one, though the items
            // themselves are shared.
            return _builtInTemplatesList.ToList();
        }

        //Data class used to deserialize the .Json string
        public class TemplateItem
        {
            [JsonProperty("TemplateName")] public string TemplateName;
            [JsonProperty("Description")] public string Description;
            [JsonProperty("SparkBaseType")] public string SparkBaseType;
            [JsonProperty("Subtypes")] public List<Subtype> Subtypes;
        }

        public class Subtype
        {
            [JsonProperty("TemplateName")] public string TemplateName;
            [JsonProperty("Description")] public string Description;
            [JsonProperty("SparkBaseType")] public string SparkBaseType;
            [JsonProperty("Subtypes")] public List<Subtype> Subtypes;
        }

        public class TemplateData
        {
            [JsonProperty("Templates")] public List<TemplateItem> Templates;
        }
    }
}
