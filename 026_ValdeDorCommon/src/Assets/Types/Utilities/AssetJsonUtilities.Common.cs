/*
 * Rebuilds one cause or effect instance on a spark from its serialized JSON form. The spark's
 * cause and effect definitions are searched for the single one whose type GUID and name match the
 * JSON. That type is instantiated through the Effect or Cause factory, and the JSON values are
 * applied to the new instance. The instance is then appended to the spark's matching instance
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public static class AssetJsonUtilities
    {
        public static Cause CreateBehaviorFromJson(Spark spark, Behavior.Json json)
        {
            List<(Type, string)> matchedBehaviorAndName = spark.CauseDefinitions
                .Concat(spark.EffectDefinitions)
                .Where(behavior =>
                {
                    Type type = behavior.Item1;
                    // A definition with a null name takes the JSON name, so it matches on GUID
                    // alone; e.g. (SomeType, null) with JSON name "Door" yields the name "Door",
                    // which is also given to the new instance.
                    string name = behavior.Item2 ?? json.Name;
                    GuidAttribute.TryGet(type, out Guid typeGuid, true);
                    return typeGuid == json.GuidDefinition && name == json.Name;
                })
                .ToList();

            // Only an exact single match proceeds; no match or several matches log a message and
            // return null, leaving the spark's instance lists unchanged.
            switch (matchedBehaviorAndName.Count)
            {
                case 0:
                    Debug.LogWarning($"Failed to locate Cause or Effect with definition named {json.Name} in {spark.Name}");
                    return null;
                case > 1:
                    Debug.LogError($"Encountered multiple behaviors with GUID {json.GuidDefinition} in {spark.Name}");
                    return null;
            }

            (Type typeOfBehavior, string nameOfBehavior) = matchedBehaviorAndName.First();

            bool isEffect = typeof(Effect).IsAssignableFrom(typeOfBehavior);

            Cause result;
            if (isEffect)
            {
                result = Effect.CreateInstance(typeOfBehavior, spark, nameOfBehavior);
            }
            else
            {
                result = Cause.CreateInstance(typeOfBehavior, spark, nameOfBehavior);
            }
            
            json.Apply(result);

            if (isEffect)
            {
                // For some reason, Unity doesn't like Collection.Add() when `ICause` is an interface, but it works if it's an effect
                spark.EffectInstances.Add((Effect) result);
            }
            else
            {
                spark.CauseInstances.Add(result);
            }
            
            return result;
        }
    }
}
