/*
 * Writes the subgraph record to indented JSON and refuses any SchemaVersion other than 1.
 * SubgraphSerializer applies the same version rule when reading.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modals.Retargeting.DataStructures
{
    /// <summary>
    /// This data struct is designed to contain all the necessary information to construct or deconstruct an entire
    /// subgraph.
    /// </summary>
    public class SerializedContainedSubgraph
    {
        public int SchemaVersion = 1;

        public string Name;
        public Vector2 Position;
        public List<SparkPlaceholder> Placeholders = new List<SparkPlaceholder>();
        public SerializedContainedBehavior[] Behaviors;
        public SerializableContainedComment[] Comments;
        public UIGroup[] Groups;

        public string ToJson()
        {
            // Saving is refused for any other version, so no file is written that
            // SubgraphSerializer would reject.
            if (SchemaVersion != 1)
            {
                throw new System.InvalidOperationException(
                    $"Subgraph schema version {SchemaVersion} cannot be saved. Only version 1 is supported.");
            }

            // An object referenced more than once is written once and then referred to by id, and
            // reference loops are skipped instead of raising an error.
            return Json.Serialize(this, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects
            });
        }
    }
}
