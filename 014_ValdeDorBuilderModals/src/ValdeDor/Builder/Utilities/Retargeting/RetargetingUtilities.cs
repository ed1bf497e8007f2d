/*
 * Moves Causes and Effects from their Spark to another loaded Spark chosen through a GUID map, all
 * inside one undo group. For each behavior, RetargetToNewSpark rebuilds it through its JSON form
 * on the target Spark and moves its outputs with TransferOutputs. The caller then copies over the
 * subgraph connection and the graph position. Once every behavior is moved, each loaded Cause or
 * Effect that listed a moved Effect in an output is re-pointed to the replacement, and the old
 * behaviors are destroyed last. Every change is wrapped in a command and recorded with
 * UndoManager, so one undo reverts the whole pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Builder.Utilities.Retargeting
{
    public static class RetargetingUtilities
    {
        /// <summary>
        /// StartGroup here and SubmitGroup at the end bracket every recorded change. Some behaviors
        /// are skipped and left where they are: those whose Spark has no map entry, those whose
        /// target Spark isn't loaded, and those that can't be rebuilt.
        /// </summary>
        public static void RetargetBehaviorsWithNewSparks(IEnumerable<IBehavior> behaviors, Dictionary<Guid, Guid> sparkRetargetingMap, SubGraph subgraphTargeted, bool selectAfter = true)
        {
            UndoManager.StartGroup("Retarget behavior(s)");
            Dictionary<IBehavior, IBehavior> retargetMap = new();
            // Loaded Sparks are indexed by GUID once, so each target lookup in the loop is a
            // dictionary hit. Duplicate GUIDs among loaded Sparks would make ToDictionary throw.
            Dictionary<Guid, Spark> loadedSparks = AssetCache.Instance.LoadedSparks.ToDictionary(x => x.GuidInstance, x => x);
            ClearableObservableCollection<IBehavior> selectedBehaviors = AssetCache.Instance.SelectedBehaviors;
            // The input is copied first, because the loop removes behaviors from their Sparks'
            // instance lists while it runs.
            foreach (IBehavior behavior in behaviors.ToList())
            {
                // Modifiers are never moved. They are only added to the selection when selectAfter
                // is set.
                if (behavior is Modifier)
                {
                    if (selectAfter)
                    {
                        selectedBehaviors.Add(behavior);
                    }
                    continue;
                };
                if (!sparkRetargetingMap.TryGetValue(behavior.Spark.GuidInstance, out Guid newSparkGuid))
                {
                    LogUtility.LogInfo($"Spark {behavior.Spark.Name} was not found for remapping. Ignoring behavior {behavior}");
                    continue;
                }
                if (!loadedSparks.TryGetValue(newSparkGuid, out Spark newSpark))
                {
                    LogUtility.LogError($"Spark with GUID {newSparkGuid} was not found in loaded sparks.");
                    continue;
                }
                Behavior newBehavior = RetargetToNewSpark(behavior, newSpark, sparkRetargetingMap);
                // Null means nothing was moved, for example when the target is the behavior's own
                // Spark or the target Spark doesn't accept its type. Such a behavior is not
                // selected, not added to the map and not destroyed.
                if (newBehavior == null)
                {
                    continue;
                }
                if (selectAfter)
                {
                    selectedBehaviors.Add(newBehavior);
                }
                // With a subgraph, the old UI node is disconnected from it and the new node is
                // connected to it. Each command is recorded right after it runs.
                if (subgraphTargeted != null)
                {
                    BehaviorUI oldBehaviorUi = UIData.Instance.GetOrCreateBehaviorUI(behavior);
                    BehaviorUI newBehaviorUi = UIData.Instance.GetOrCreateBehaviorUI(newBehavior);

                    BehaviorUIDisconnectCommand disconnectOldCommand = new BehaviorUIDisconnectCommand(oldBehaviorUi, subgraphTargeted);
                    disconnectOldCommand.Do();
                    UndoManager.RecordChange($"Disconnect {oldBehaviorUi}", disconnectOldCommand);

                    //copy subgraph connection to new behavior ui       
                    BehaviorUIConnectCommand connectNewCommand = new BehaviorUIConnectCommand(newBehaviorUi, subgraphTargeted);
                    connectNewCommand.Do();
                    UndoManager.RecordChange($"Connect {newBehaviorUi}", connectNewCommand);
                }
                // copy position to new behavior ui    
                if (UIData.Instance.Positions.Values.TryGetValue(behavior.GuidInstance, out Vector2 position))
                {
                    UIData.Instance.Positions.Values[newBehavior.GuidInstance] = position;
                }
                // Only moved behaviors enter this map. It drives both the output rewiring pass and
                // the final destroy pass.
                retargetMap.Add(behavior, newBehavior);
            }

            // iterate through all behaviors of the loaded sparks, check if any of their outputs reference the retarget map, and if so, replace
            foreach (Spark spark in AssetCache.Instance.LoadedSparks)
            {
                foreach (KeyValuePair<IBehavior, IBehavior> item in retargetMap)
                {
                    // Only Effect-to-Effect pairs matter here, because outputs hold only Effects.
                    if (item.Key is not Effect oldEffect)
                    {
                        continue;
                    }
                    if (item.Value is not Effect newEffect)
                    {
                        continue;
                    }

                    // Both lists are checked because Effects also have outputs and are passed in
                    // as ICause.
                    foreach (ICause cause in spark.CauseInstances)
                    {
                        ReplaceEffectWithNewEffectInOutput(cause, oldEffect, newEffect);
                    }
                    foreach (IEffect oldCauseEffect in spark.EffectInstances)
                    {
                        ReplaceEffectWithNewEffectInOutput(oldCauseEffect, oldEffect, newEffect);
                    }
                }
            }

            // destroy all behaviors that were retargeted
            foreach (IBehavior behavior in retargetMap.Keys)
            {
                // Destroying comes last, after every reference to an old Effect has been
                // re-pointed to its replacement.
                BehaviorDestroyCommand command = new BehaviorDestroyCommand(behavior);
                UndoManager.RecordChange($"Destroy {behavior.Name}", command);
                command.Do();
            }
            UndoManager.SubmitGroup();
        }

        private static Behavior RetargetToNewSpark(IBehavior behavior, Spark newSpark, Dictionary<Guid, Guid> sparkRetargetingMap)
        {
            // Finds the loaded Spark that owns the behavior by GUID. A behavior that already sits
            // on the target Spark returns null and is left untouched.
            ISpark oldSpark = AssetCache.Instance.LoadedSparks.FirstOrDefault(x => x.GuidInstance == behavior.Spark.GuidInstance);
            if (oldSpark.GuidInstance == newSpark.GuidInstance)
            {
                return null;
            }

            // The behavior is serialized before it is removed from its Spark, so the copy captures
            // its current settings.
            Behavior.Json json = new(behavior);
            if (behavior is IEffect oldEffect)
            {
                // The target Spark must list a definition of the same concrete type. If, for
                // example, the Effect's type is missing from EffectDefinitions, a warning is
                // logged and nothing changes.
                if (newSpark.EffectDefinitions.All(x => x.Item1 != oldEffect.GetType()))
                {
                    LogUtility.LogWarning($"Spark {newSpark.NameInstance} cannot use Effect of type {oldEffect.GetType()}");
                    return null;
                }
                oldSpark.EffectInstances.Remove(oldEffect);
                // The JSON is rewritten with the same Spark GUID map before it is applied to the
                // new instance, so its references follow the move too.
                json = json.RetargetToNewBehaviorJson(sparkRetargetingMap);

                Effect newEffect = Effect.CreateInstance(oldEffect.GetType(), newSpark);
                json.Apply(newEffect);
                newSpark.EffectInstances.Add(newEffect);
                TransferOutputs(oldEffect, newEffect);
                UndoManager.RecordChange("Create new behavior", new BehaviorCreateCommand(newEffect));
                return newEffect;
            }
            if (behavior is ICause oldCause)
            {
                // Causes follow the same steps as Effects: type check, removal from the old Spark,
                // JSON rewrite and apply, output transfer, then adding to the new Spark.
                if (newSpark.CauseDefinitions.All(x => x.Item1 != oldCause.GetType()))
                {
                    LogUtility.LogWarning($"Spark {newSpark.NameInstance} cannot use Cause of type {oldCause.GetType()}");
                    return null;
                }
                oldSpark.CauseInstances.Remove(oldCause);
                json = json.RetargetToNewBehaviorJson(sparkRetargetingMap);
                Cause newCause = Cause.CreateInstance(oldCause.GetType(), newSpark);
                UndoManager.RecordChange("Create new behavior", new BehaviorCreateCommand(newCause));
                json.Apply(newCause);
                TransferOutputs(oldCause, newCause);
                newSpark.CauseInstances.Add(newCause);
                return newCause;
            }
            LogUtility.LogError($"Can't retarget behavior of type {behavior.GetType()}");
            return null;
        }

        /// <summary>
        /// Copies the old Cause's output wiring to the new Cause slot by slot, then empties the old
        /// one. If the new Cause has fewer slots, it gets more first: with 3 old slots and 1 new
        /// slot, AddOutput runs twice, so every index j used below exists.
        /// </summary>
        public static void TransferOutputs(ICause oldBehavior, Cause newBehavior)
        {
            // make sure the outputs are properly set up
            if (oldBehavior.Outputs.Length > newBehavior.Outputs.Length)
            {
                for (int j = newBehavior.Outputs.Length; j < oldBehavior.Outputs.Length; j++)
                {
                    newBehavior.AddOutput();
                }
            }

            // register all new outputs
            for (int j = 0; j < oldBehavior.Outputs.Length; j++)
            {
                // The slot is copied to a list before registering, so the loop reads a fixed set
                // of Effects.
                foreach (IEffect effect in oldBehavior.Outputs[j].ToList())
                {
                    BehaviorRegisterCommand command = new BehaviorRegisterCommand(effect, newBehavior, j);
                    command.Do();
                    UndoManager.RecordChange("BehaviorRegisterCommand", command);
                }
            }

            // unregister all old outputs
            for (int j = 0; j < oldBehavior.Outputs.Length; j++)
            {
                ReadOnlyObservableCollection<IEffect> behaviorOutput = oldBehavior.Outputs[j];
                // Walks backwards because each unregister removes an entry from the slot being
                // read; walking forwards would skip entries.
                for (int i = behaviorOutput.Count - 1; i >= 0; i--)
                {
                    BehaviorUnregisterCommand command = new BehaviorUnregisterCommand(behaviorOutput[i], oldBehavior, j);
                    command.Do();
                    UndoManager.RecordChange("BehaviorUnregisterCommand", command);
                }
            }
            // clear any remaining outputs of oldBehavior
            oldBehavior.UnregisterAll();
        }

        /// <summary>
        /// For each output slot that holds oldEffect, swaps it for newEffect at the same index. The
        /// unregister is recorded first and the register second.
        /// </summary>
        private static void ReplaceEffectWithNewEffectInOutput(ICause behaviorToBeChecked, IEffect oldEffect, IEffect newEffect)
        {
            for (int i = 0; i < behaviorToBeChecked.Outputs.Length; i++)
            {
                if (!behaviorToBeChecked.Outputs[i].Contains(oldEffect))
                {
                    continue;
                }
                BehaviorUnregisterCommand unregisterOld = new BehaviorUnregisterCommand(oldEffect, behaviorToBeChecked, i);
                unregisterOld.Do();
                UndoManager.RecordChange($"Unregister {oldEffect.Name} with {behaviorToBeChecked.Name}", unregisterOld);

                BehaviorRegisterCommand registerNew = new BehaviorRegisterCommand(newEffect, behaviorToBeChecked, i);
                registerNew.Do();
                UndoManager.RecordChange($"Register {newEffect.Name} with {behaviorToBeChecked.Name}", registerNew);
            }
        }
    }
}
