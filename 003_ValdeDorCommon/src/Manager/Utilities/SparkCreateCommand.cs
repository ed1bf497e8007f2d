/*
 * Adds a spark to the loaded sparks and removes it again as an undoable pair, and
 * SparkDestroyCommand runs the same pair in reverse. Undo hides the spark's actor, undoes the
 * sparks held in its UI container recursively, and destroys each cause and effect instance through
 * a BehaviorDestroyCommand that it keeps. Do reverses this: it re-adds the spark, undoes the kept
 * behavior commands backwards, redoes the contained sparks, puts the spark back into its
 * container, clears both lists and reapplies the visible trait. Dispose destroys the spark only
 * when the spark is left removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Manager.Utilities
{
    public class SparkCreateCommand : ICommand, IDisposable
    {
        private readonly Spark spark;
        private bool isDone;

        /// <summary>
        /// Filled by Undo in destruction order and replayed backwards by Do, then cleared, so every
        /// Undo records fresh commands for whatever behaviors exist at that moment.
        /// </summary>
        private readonly List<BehaviorDestroyCommand> behaviorDestroyCommands = new List<BehaviorDestroyCommand>();
        private readonly List<SparkCreateCommand> containedSparkCreateCommands = new List<SparkCreateCommand>();
        
        public SparkCreateCommand(Spark spark, bool isDone)
        {
            this.spark = spark;
            this.isDone = isDone;
        }

        public void Do()
        {
            if (isDone)
            {
                return;
            }
            
            // Add to spark list.
            isDone = true;
            if (!Singleton<StateManager>.Instance.Assets.LoadedSparks.Contains(spark))
            {
                Singleton<StateManager>.Instance.Assets.LoadedSparks.Add(spark);
            }
            
            // Restore connections.
            for (int i = behaviorDestroyCommands.Count - 1; i >= 0; i--)
            {
                // Undo destroyed the causes first and then the effects, so walking backwards
                // restores the effects before the causes that re-register onto them.
                BehaviorDestroyCommand command = behaviorDestroyCommands[i];
                
                if (command.IsDone)
                {
                    command.Undo();
                }
            }
            
            // Recreate contained sparks.
            for (int i = containedSparkCreateCommands.Count - 1; i >= 0; i--)
            {
                SparkCreateCommand createCommand = containedSparkCreateCommands[i];

                if (!createCommand.isDone)
                {
                    createCommand.Do();
                }
            }

            // Clearing means the next Undo rebuilds this list from the container's guids at that
            // time instead of reusing old commands.
            containedSparkCreateCommands.Clear();
            
            if (spark.ContainedIn != null)
            {
                spark.ContainedIn.AddSparkToContainer(spark);
            }

            behaviorDestroyCommands.Clear();

            // A spark without a TraitVisible is shown; a spark with the trait follows the trait's
            // Value.
            var visibleTrait = spark?.GetTrait<TraitVisible>();
            spark?.Actor.SetActive(visibleTrait?.Value ?? true);
        }

        public void Undo()
        {
            if (!isDone)
            {
                return;
            }
            
            isDone = false;
            
            if (spark is IHoldUIContainer holderSpark)
            {
                // The contained list changes while sparks are removed, so only loop through a copy of it.
                foreach (string sparkContainedGuid in holderSpark.SparkGuidsContained.ToList())
                {
                    // Contained sparks are matched by the string form of GuidInstance, and a guid
                    // with no loaded spark is skipped.
                    var sparkContained = Singleton<StateManager>.Instance.Assets.LoadedSparks.FirstOrDefault(x => x.GuidInstance.ToString() == sparkContainedGuid);
                    if (sparkContained != null)
                    {
                        // A command created as already done is undone at once, which removes the
                        // contained spark and its own contents before this spark.
                        var command = new SparkCreateCommand(sparkContained, true);
                        command.Undo();
                        containedSparkCreateCommands.Add(command);
                    }
                }
            }

            // Destroy instanced behaviors, iterating backwards.
            for (int i = spark.CauseInstances.Count - 1; i >= 0; i--)
            {
                // Each destroy command removes its behavior from CauseInstances, so the loop runs
                // from the end to keep the remaining indexes valid.
                var destroyCommand = new BehaviorDestroyCommand(spark.CauseInstances[i]);
                destroyCommand.Do();
                behaviorDestroyCommands.Add(destroyCommand);
            }

            for (int i = spark.EffectInstances.Count - 1; i >= 0; i--)
            {
                var destroyCommand = new BehaviorDestroyCommand(spark.EffectInstances[i]);
                destroyCommand.Do();
                behaviorDestroyCommands.Add(destroyCommand);
            }

            // Deselect and remove from project.
            Singleton<StateManager>.Instance.Assets.SelectedSparks.Remove(spark);
            // The spark is removed from LoadedSparks only after its behaviors are destroyed,
            // because BehaviorDestroyCommand scans the loaded sparks to unlink the inputs to each
            // effect.
            Singleton<StateManager>.Instance.Assets.LoadedSparks.Remove(spark);
            
            if (spark?.Actor != null)
            {
                spark.Actor.SetActive(false);
            }
            else
            {
                Debug.LogWarning($"[Spark Create Command] Could not find actor for spark {spark.NameInstance} to hide.");
            }
        }

        public void Dispose()
        {
            if (!isDone)
            {
                spark?.Destroy();
                behaviorDestroyCommands.Clear();
            }
        }
    }
    
    public class SparkDestroyCommand : ICommand, IDisposable
    {
        private readonly SparkCreateCommand createCommand;

        public SparkDestroyCommand(Spark spark, bool isDone)
        {
            // The inner command starts in the opposite state, so a destroy that is not yet done
            // wraps a create that counts as done.
            createCommand = new SparkCreateCommand(spark, !isDone);
        }

        public void Do() => createCommand.Undo();
        public void Undo() => createCommand.Do();
        public void Dispose() => createCommand.Dispose();
    }
}
