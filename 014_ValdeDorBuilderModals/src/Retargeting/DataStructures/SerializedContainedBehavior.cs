/*
 * Converts a BehaviorUI node into a serializable record of its behavior. The record holds the type
 * name, definition guid, instance guid, name, enabled flag, position, owning spark, effect links
 * and parameters. Position comes from UIData when one is stored under the node's guid, and
 * otherwise from the node. For a Cause, each output becomes one list of the instance guids it
 * connects to. Each parameter is stored as its JSON and type name, and a parameter pointing at a
 * spark carries that spark's guid as a placeholder marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;

namespace ValdeDor.Builder.Modals.Retargeting.DataStructures
{
    public class SerializedContainedBehavior
    {
        public string Type;
        public string Name = string.Empty;
        public Guid GuidInstance = Guid.Empty;
        public Guid GuidDefinition = Guid.Empty;
        public Vector2 Position;
        public bool IsEnabled;
        /// <summary>
        /// One entry per Cause output, in output order; it stays empty for other behaviors.
        /// </summary>
        public List<IEnumerable<Guid>> Effects = new List<IEnumerable<Guid>>();
        public List<SerializedContainedParam> Params = new List<SerializedContainedParam>();

        public string SparkIdentifier;
        /// <summary>
        /// Kept only in memory; the serialized form identifies the spark through SparkIdentifier.
        /// </summary>
        [JsonIgnore]
        public ISpark Target;

        public static implicit operator SerializedContainedBehavior(BehaviorUI behUI)
        {
            var behavior = behUI.Target;

            // A missing GuidAttribute is logged, but the conversion still completes.
            if (!GuidAttribute.TryGet(behavior.GetType(), out Guid type, false))
            {
                LogUtility.LogError($"The type {behavior.GetType()} does not have a {nameof(GuidAttribute)}.");
            }

            if (!Singleton<UIData>.Instance.Positions.Values.TryGetValue(behUI.Guid, out var position))
            {
                position = behUI.Position;
            }

            var serializedBehavior = new SerializedContainedBehavior
            {
                IsEnabled = behavior.Enabled,

                Name = behavior.Name,
                Type = behavior.GetType().ToString(),

                GuidInstance = behavior.GuidInstance,
                GuidDefinition = type,

                Position = position,

                SparkIdentifier = behavior.Spark.GuidInstance.ToString(),
                Target = behavior.Spark,
            };

            if (behavior is Cause cause)
            {
                foreach (var output in cause.Outputs)
                {
                    serializedBehavior.Effects.Add(output.Select(x => x.GuidInstance).ToList());
                }
            }

            foreach (var par in (behavior as Behavior).GetParams())
            {
                string guidSparkPtr = null;
                string json = par.ToJson();

                // Only SparkPtr parameters get a marker; every other parameter leaves
                // PlaceholderMarker null.
                if(par is Param<SparkPtr> ptr)
                {
                    guidSparkPtr = ptr.Value.Guid.ToString();
                }

                serializedBehavior.Params.Add(new SerializedContainedParam()
                { 
                    Label = par.Label,
                    Json = json,
                    Type = par.GetType().ToString(),
                    PlaceholderMarker = guidSparkPtr,
                    Target = par
                });
            }

            return serializedBehavior;
        }
    }
}
