using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public static class SparkReplacementUtility
    {
        /// <summary>
        /// Used for editor replacing sparks.  Though it's public, needs to be kicked off using StartCoroutine on an
        /// existing UnityEngine.MonoBehaviour.
        /// </summary>
        /// <param name="dataSpark">Spark to remove.</param>
        /// <param name="newSpark">Spark to add in place of the removed spark.</param>
        /// <returns></returns>
        public static IEnumerator ReplaceWithSparkCoroutine(Spark dataSpark, Spark newSpark)
        {
            // Clears the behaviour selection up front because the old spark's behaviours are about
            // to be destroyed.
            Singleton<AssetCache>.Instance.SelectedBehaviors.Clear();
            //Add new the spark and set it as the selected on replace
            Spark.Json json = new(dataSpark)
            {
                Guid = newSpark.Guid,
                Name = newSpark.Name
            };
            // The new spark takes the old spark's saved state but keeps its own Guid and Name.
            json.Apply(newSpark);

            //remove sparks child sparks
            if (dataSpark is IHoldUIContainer sparkContainer)
            {
                // Iterates over a copy, because RemoveFromContainer changes SparksContained during
                // the loop.
                foreach (Spark childSpark in sparkContainer.Container.SparksContained.ToList())
                {
                    sparkContainer.Container.RemoveFromContainer(childSpark);
                }
            }

            //cleanup the default causes & effects
            dataSpark.Destroy();
            Singleton<AssetCache>.Instance.LoadedSparks.Remove(dataSpark);
            Singleton<AssetCache>.Instance.LoadedSparks.Add(newSpark);
            
            // Yields spread the work across frames; the steps after each yield rely on the ones
            // before it having run.
            yield return null;

            ConcurrentDictionary<Guid, IEffect> guidToEffect = new();

            List<IEffect> newSparkEffects = newSpark.EffectInstances.ToList();
            // Starts with the new spark's effects, and ToDictionary throws if two of them share a
            // GuidInstance.
            guidToEffect.AddRange(newSparkEffects.ToDictionary(x => x.GuidInstance, x => x));

            yield return null;

            //re-register all existing causes & effects.
            foreach (Spark spark in Singleton<AssetCache>.Instance.LoadedSparks)
            {
                foreach (ICause cause in spark.CauseInstances)
                {
                    foreach (IEffect newSparkEffect in newSparkEffects)
                    {
                        // Points every existing cause's outputs that used a replaced GUID at the
                        // new spark's effect with that GUID.
                        cause.SwapOutputRegistration(newSparkEffect.GuidInstance, newSparkEffect);
                    }
                }

                foreach (IEffect effect in spark.EffectInstances)
                {
                    foreach (IEffect newSparkEffect in newSparkEffects)
                    {
                        // An effect is never re-registered onto itself.
                        if (effect == newSparkEffect) continue;
                        effect.SwapOutputRegistration(newSparkEffect.GuidInstance, newSparkEffect);
                    }

                    // Later entries overwrite earlier ones, so the map ends up holding every
                    // loaded effect keyed by instance GUID.
                    guidToEffect[effect.GuidInstance] = effect;
                }
            }

            yield return null;

            //reconnect sparks to their old parent.
            json.ConnectEffects(newSpark, guidToEffect);

            // Puts the new spark back in the container the old spark occupied, if there was one.
            if (dataSpark.ContainedIn != null) dataSpark.ContainedIn.AddSparkToContainer(newSpark);

            Singleton<AssetCache>.Instance.SelectedSparks.Clear();
            // Only selects the new spark if IsSelectable allows it.
            SparkSelectionUtility.TryAddSelected(newSpark);
        }
    }
}
