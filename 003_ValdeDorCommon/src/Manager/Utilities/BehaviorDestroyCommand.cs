using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Manager.Utilities
{
    /// <summary>
    /// Removes a behavior from its spark, caching every link to and from it so Undo can restore
    /// them. Do and Undo are idempotent through IsDone.
    /// </summary>
    public class BehaviorDestroyCommand : ICommand
    {
        public bool IsDone { get; private set; }

        public IBehavior Target { get; private set; }
        public ICommand UICommand { get; set; }
        private readonly ISpark spark;
        /// <summary>
        /// Records which spark list held the behavior so Undo re-adds it to the same list.
        /// </summary>
        private bool isCauseInstance = false;

        public static Func<IBehavior, ICommand> UICommandFactory { get; set; }
        public static Func<IBehavior, ICommand> CompanionCommandFactory { get; set; }

        /// <summary>
        /// Cached (input, outputIndex) tuples that get inputted into the deleted IBehavior.
        /// Allows for not stripping away direct, 1-way input connections when undoing destruction-chains.
        /// </summary>
        private readonly List<(ICause cause, int outputIndex)> inputs = new List<(ICause, int)>();
        
        /// <summary>
        /// Cached (output, outputIndex) tuples that get outputted from the deleted IBehavior.
        /// Allows for not stripping away direct, 1-way output connections when undoing destruction-chains.
        /// </summary>
        private readonly List<(IEffect effect, int outputIndex)> outputs = new List<(IEffect, int)>();

        public BehaviorDestroyCommand(IBehavior target)
        {
            Target = target;
            
            spark = target.Spark;
            // Initial guess only; Do overwrites it depending on which list actually held the
            // target.
            isCauseInstance = target is ICause && !(target is IEffect);
        }

        private ICommand _companionCommand;
        private bool _commandsInitialized; // Ensures UICommand and _companionCommand always get set before being undone/done.
        
        public virtual void Do()
        {
            // First, make sure we don't do this twice.
            if (IsDone)
            {
                return;
            }
            
            // Create some internal objects. Don't do this in the constructor to support synthesizing.
            if (!_commandsInitialized)
            {
                // ??= keeps a UICommand assigned from outside instead of replacing it with the
                // factory's.
                UICommand ??= UICommandFactory?.Invoke(Target);
                _companionCommand = CompanionCommandFactory?.Invoke(Target);
                _commandsInitialized = true;
            }
            
            // Specify we have done this once, we can't do it twice.
            IsDone = true;
            
            _companionCommand?.Do();
            UICommand?.Do();
            
            // If we still have it selected as well.
            if (Singleton<AssetCache>.Instance.SelectedBehaviors.Contains(Target))
            {
                Singleton<AssetCache>.Instance.SelectedBehaviors.Remove(Target);
            }
            
            // If we have a Cause, we will try to remove it from the Spark.
            if (Target is ICause cause)
            {
                // Cache all outputs.
                outputs.Clear();
                inputs.Clear();
                for (int i = 0; i < cause.Outputs.Length; i++)
                {
                    // Output indices are cached with each effect so Undo re-registers on the same
                    // slot.
                    foreach (IEffect e in cause.Outputs[i])
                    {
                        outputs.Add((e, i));
                    }
                }

                // Unregister all outputs.
                cause.UnregisterAll();
                
                // If we have an Effect as well, we will unregister all Causes from it.
                if (Target is IEffect effect)
                {
                    // Incoming links are found by scanning every loaded spark, so effects fed from
                    // other sparks are captured too.
                    foreach (Spark spark in Singleton<StateManager>.Instance.Assets.LoadedSparks)
                    {
                        foreach (ICause behaviorCause in spark.CauseInstances)
                        {
                            for (int output = 0; output < behaviorCause.Outputs.Length; output++)
                            {
                                // Only slots where Unregister reports a removal are cached, which
                                // avoids registering duplicate links on Undo.
                                if (behaviorCause.Unregister(effect, output))
                                {
                                    inputs.Add((behaviorCause, output));
                                }
                            }
                        }

                        foreach (IEffect behaviorEffect in spark.EffectInstances)
                        {
                            for (int output = 0; output < behaviorEffect.Outputs.Length; output++)
                            {
                                if (behaviorEffect.Unregister(effect, output))
                                {
                                    inputs.Add((behaviorEffect, output));
                                }
                            }
                        }
                    }

                    // Success here means the target lived in EffectInstances. If the
                    // CauseInstances removal below also succeeds, the flag ends up true.
                    if (effect.Spark.EffectInstances.Remove(effect))
                    {
                        isCauseInstance = false;
                    }
                    
                }

                // Remove cause from spark.
                if (cause.Spark.CauseInstances.Remove(cause))
                {
                    isCauseInstance = true;
                }
            }
        }
        
        // Reversed version of Do.
        public virtual void Undo()
        {
            // First, make sure we don't do this if we haven't done it before.
            if (!IsDone)
            {
                return;
            }
            
            // Check if our Spark asset is loaded.
            if (!Singleton<StateManager>.Instance.Assets.LoadedSparks.Contains((Spark)spark))
            {
                UnityEngine.Debug.LogWarning("You are trying to undo a BehaviorDestroyCommand, but the behavior's Spark is no longer loaded. Aborting.");
                return;
            }
            
            // Specify we have done this action.
            IsDone = false;
            
            // Check if we have a cause.
            if (Target is ICause cause)
            {
                if (isCauseInstance)
                {
                    spark.CauseInstances.Add(cause);
                }
                
                // Check if we also have an effect.
                if (Target is IEffect effect)
                {
                    if (!isCauseInstance)
                    {
                        spark.EffectInstances.Add(effect);
                    }
                    
                    // Re-register causes to us.
                    foreach ((ICause inCause, int outIndex) in inputs)
                    {
                        // The caches are cleared at the start of each Do, so they hold only the
                        // links from the latest Do.
                        inCause?.Register(effect, outIndex);
                    }
                }
                
                // Re-register our outputs.
                foreach ((IEffect outEffect, int outIndex) in outputs)
                {
                    cause.Register(outEffect, outIndex);
                }
            }
            
            // UI and companion commands are undone last, the reverse of their order in Do.
            UICommand?.Undo();
            _companionCommand?.Undo();
        }
    }
}
