using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    /// <summary>
    /// Helpers that give cloned spark JSON fresh identifiers while keeping references between the
    /// cloned items consistent.
    /// </summary>
    public static class AssetCloneUtilities
    {
        /// <summary>
        /// Ensure that a guid replacement is created for all the GUIDs in a spark 
        /// </summary>
        public static void EnsureGuidReplacements(Spark.Json spark, Dictionary<Guid, Guid> guidReplacements)
        {
            // Existing mappings are kept. Calls that share one dictionary map the same old guid to
            // the same new guid.
            EnsureGuidReplacement(spark.GuidInstance, guidReplacements);
            
            foreach (var cause in spark.CauseInstances)
            {
                EnsureGuidReplacement(cause.GuidInstance, guidReplacements);
            }

            foreach (var effect in spark.EffectInstances)
            {
                EnsureGuidReplacement(effect.GuidInstance, guidReplacements);
            }

            // For contained sparks, only their own guid is mapped, not their causes or effects.
            foreach (var containedSpark in spark.ContainedSparks)
            {
                EnsureGuidReplacement(containedSpark.GuidInstance, guidReplacements);
            }
        }

        /// <summary>
        /// Whatever the guid is, we're using it for a new chapter, so it needs a new random guid.
        /// </summary>
        public static void EnsureGuidReplacement(Guid guid, Dictionary<Guid, Guid> guidReplacements)
        {
            if (!guidReplacements.ContainsKey(guid))
            {
                //If we don't already have it, generate a new one.
                guidReplacements[guid] = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Replace a lot of guids in a given string
        /// </summary>
        public static void ReplaceGuids(ref string text, Dictionary<Guid, Guid> guidReplacements)
        {
            //Wrap it to allow in-place string replacement.
            StringBuilder stringBuilder = new StringBuilder(text);

            // Matching is ordinal and case-sensitive on Guid's default lowercase text. Occurrences
            // in upper case or another format stay unchanged.
            foreach ((Guid originalGuid, Guid newGuid) in guidReplacements)
            {
                stringBuilder.Replace(originalGuid.ToString(), newGuid.ToString());
            }

            text = stringBuilder.ToString();
        }

        // Clones all instance guids and replaces them with new guids. The existing connection references are preserved within the cloned sparks.
        // A dictionary from old guid -> new guid is returned for all old guids.
        public static Spark.Json ReplaceSparkInstanceGuids(Spark.Json sparksJson, out Dictionary<Guid, Guid> oldGuidToNewGuidDict)
        {
            return ReplaceSparkInstanceGuids(new List<Spark.Json> { sparksJson }, out oldGuidToNewGuidDict).First();
        }
        
        // Clones all instance guids and replaces them with new guids. The existing connection references are preserved within the cloned sparks.
        // A dictionary from old guid -> new guid is returned for all old guids.
        public static List<Spark.Json> ReplaceSparkInstanceGuids(List<Spark.Json> sparksJson, out Dictionary<Guid, Guid> oldGuidToNewGuidDict)
        {
            //Export the json to a string
            string sparksJsonAsString = Json.Serialize(sparksJson);

            // Add throws if two sparks or behaviors share an instance guid. Contained sparks are
            // not remapped here.
            oldGuidToNewGuidDict = new Dictionary<Guid, Guid>();

            //For each spark instance and behavior instance, we need to replace the guid in the text with a new guid
            foreach (var sparkJson in sparksJson)
            {
                Guid originalSparkGuid = Guid.NewGuid();
                oldGuidToNewGuidDict.Add(sparkJson.GuidInstance, originalSparkGuid);

                foreach (var causeJson in sparkJson.CauseInstances)
                {
                    Guid newGuid = Guid.NewGuid();
                    oldGuidToNewGuidDict.Add(causeJson.GuidInstance, newGuid);
                }

                foreach (var effectJson in sparkJson.EffectInstances)
                {
                    Guid newGuid = Guid.NewGuid();
                    oldGuidToNewGuidDict.Add(effectJson.GuidInstance, newGuid);
                }
            }

            //Replace all the old guids with new guids
            foreach ((Guid originalGuid, Guid newGuid) in oldGuidToNewGuidDict)
            {
                // Replacement works on the serialized text, so connections that reference these
                // guids inside the list follow to the new ids. Guids outside the map are left as
                // they are.
                ReplaceGuid(originalGuid, newGuid, ref sparksJsonAsString);
            }

            // Returns new deserialized objects. The input list is not modified.
            return Json.Deserialize<List<Spark.Json>>(sparksJsonAsString);
        }
        
        public static void ReplaceGuid(Guid source, Guid clone, ref string json)
        {
            string sourceGuidString = source.ToString();
            string cloneGuidString = clone.ToString();

            // Unlike ReplaceGuids, this match is case-insensitive.
            json = json.Replace(sourceGuidString, cloneGuidString, StringComparison.OrdinalIgnoreCase);
        }
        
        public static List<Spark.Json> ReplaceGuidInSparks(Guid source, Guid clone, List<Spark.Json> jsons)
        {
            List<Spark.Json> clonedSparkList = new List<Spark.Json>();

            string sourceGuidString = source.ToString();
            string cloneGuidString = clone.ToString();

            foreach (Spark.Json sparkJson in jsons)
            {
                // Each spark is serialized on its own, and a new copy is returned for each one.
                string sparkJsonString = Json.Serialize(sparkJson);

                sparkJsonString = sparkJsonString.Replace(sourceGuidString, cloneGuidString, StringComparison.OrdinalIgnoreCase);
                    
                clonedSparkList.Add(Json.Deserialize<Spark.Json>(sparkJsonString));
            }
                
            return clonedSparkList;
        }
    }
}
