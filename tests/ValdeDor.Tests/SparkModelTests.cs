/*
 * Tests the spark behaviour model without a scene. A cause fires the effects registered on one of
 * its outputs, and a spark's Json form restores or clones its traits, params and links. ProbeSpark
 * declares one cause type with two outputs and one effect type with one output. RecordingEffect
 * logs each call's params and invoker before passing control on through its own output. Restore
 * rebuilds a ProbeSpark from Json in two steps, applying the values first and connecting effects
 * by instance Guid second.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Xunit;

namespace ValdeDor.Tests
{
    public class SparkModelTests
    {
        [Fact]
        public void ACauseFiresTheEffectsWiredToThatOutputWithTheirParams()
        {
            // StateData is a shared singleton. BehaviorsFrozen is cleared for this test and put
            // back in finally, so other tests keep the value they had.
            var state = Singleton<StateData>.Instance;
            bool wasFrozen = state.BehaviorsFrozen;
            state.BehaviorsFrozen = false;
            try
            {
                var spark = new ProbeSpark();
                var cause = (ProbeCause)Cause.CreateInstance(typeof(ProbeCause), spark);
                var first = (RecordingEffect)Effect.CreateInstance(typeof(RecordingEffect), spark);
                var second = (RecordingEffect)Effect.CreateInstance(typeof(RecordingEffect), spark);
                var chained = (RecordingEffect)Effect.CreateInstance(typeof(RecordingEffect), spark);
                var otherOutput = (RecordingEffect)Effect.CreateInstance(typeof(RecordingEffect), spark);
                second.GetParams()[0].SetValue("second");
                cause.Register(first, 0);
                cause.Register(second, 0);
                cause.Register(otherOutput, 1);
                // first and second hang on output 0, otherOutput hangs on output 1, and chained
                // hangs on first's only output.
                first.Register(chained, 0);

                // Firing output 0 runs first and second with their own params. first's
                // InvokeOutput then runs chained, while output 1 stays silent.
                cause.Fire(0);

                // Unset params keep their defaults "hello" and 2. The invoker passed down the
                // chain is the spark the cause fired for.
                Assert.Equal(new[] { ("hello", 2, (ISpark)spark) }, first.Calls);
                Assert.Equal(new[] { ("second", 2, (ISpark)spark) }, second.Calls);
                Assert.Equal(new[] { ("hello", 2, (ISpark)spark) }, chained.Calls);
                Assert.Empty(otherOutput.Calls);
            }
            finally
            {
                state.BehaviorsFrozen = wasFrozen;
            }
        }

        [Fact]
        public void ASparkJsonRoundTripKeepsTraitsParamsAndLinks()
        {
            var source = ProbeSpark.WithLinkedBehaviors(out ICause cause, out IEffect effect);

            // Serializing and then deserializing makes the check cover the text form, not only the
            // in-memory Json object.
            var json = Json.Deserialize<Spark.Json>(Json.Serialize(new Spark.Json(source)));
            var restored = Restore(json);

            Assert.Equal(7, restored.Count.Value);
            var restoredCause = Assert.Single(restored.CauseInstances);
            var restoredEffect = Assert.Single(restored.EffectInstances);
            Assert.Equal(cause.GuidInstance, restoredCause.GuidInstance);
            Assert.Equal(effect.GuidInstance, restoredEffect.GuidInstance);
            Assert.Equal("saved", restoredEffect.GetParams()[0].GetValue<string>());
            // The link was made on output 1, so output 0 stays empty and output 1 holds the
            // restored effect object itself.
            Assert.Empty(restoredCause.Outputs[0]);
            Assert.Same(restoredEffect, Assert.Single(restoredCause.Outputs[1]));
        }

        [Fact]
        public void CloningGivesNewInstanceGuidsAndKeepsTheLinksInsideTheClone()
        {
            var source = ProbeSpark.WithLinkedBehaviors(out ICause cause, out IEffect effect);

            // newGuids maps each old instance Guid to its replacement. The cause check below uses
            // it.
            var cloneJson = AssetCloneUtilities.ReplaceSparkInstanceGuids(new Spark.Json(source), out var newGuids);
            var clone = Restore(cloneJson);

            var clonedCause = Assert.Single(clone.CauseInstances);
            var clonedEffect = Assert.Single(clone.EffectInstances);
            var oldGuids = new[] { source.GuidInstance, cause.GuidInstance, effect.GuidInstance };
            Assert.DoesNotContain(clone.GuidInstance, oldGuids);
            Assert.DoesNotContain(clonedCause.GuidInstance, oldGuids);
            Assert.DoesNotContain(clonedEffect.GuidInstance, oldGuids);
            Assert.Equal(newGuids[cause.GuidInstance], clonedCause.GuidInstance);
            // The cloned cause's link points at the cloned effect under its new Guid, not at the
            // source's effect.
            Assert.Same(clonedEffect, Assert.Single(clonedCause.Outputs[1]));
            Assert.Equal(7, clone.Count.Value);
        }

        private static ProbeSpark Restore(Spark.Json json)
        {
            var spark = new ProbeSpark();
            json.Apply(spark);
            // The dictionary is built from EffectInstances after Apply, so it holds the restored
            // effects that the links are resolved against.
            json.ConnectEffects(spark, new ConcurrentDictionary<Guid, IEffect>(spark.EffectInstances.ToDictionary(x => x.GuidInstance)));
            return spark;
        }

        public class ProbeSpark : Spark
        {
            /// <summary>
            /// Registered as a trait in the constructor. The tests set it to 7 and check that the
            /// value survives the round trip and the clone.
            /// </summary>
            public TraitAnonymous<int> Count { get; } = new TraitAnonymous<int>("Count");

            public ProbeSpark()
            {
                AddCauseDefinition<ProbeCause>();
                AddEffectDefinition<RecordingEffect>();
                AddTrait(typeof(ProbeSpark), Count);
            }

            /// <summary>
            /// A spark whose cause has its second output wired to an effect with a saved param.
            /// </summary>
            public static ProbeSpark WithLinkedBehaviors(out ICause cause, out IEffect effect)
            {
                var spark = new ProbeSpark();
                spark.Count.Value = 7;
                cause = Cause.CreateInstance(typeof(ProbeCause), spark);
                effect = Effect.CreateInstance(typeof(RecordingEffect), spark);
                effect.GetParams()[0].SetValue("saved");
                spark.CauseInstances.Add(cause);
                spark.EffectInstances.Add(effect);
                cause.Register(effect, 1);
                return spark;
            }

            protected override void Initialize() { }

            protected override void DeInitialize() { }
        }

        [Guid("6f0d7a51-3c2e-4b8a-9d55-0c1f2a9e4b31")]
        public class ProbeCause : Cause
        {
            /// <summary>
            /// Passing 2 to the base gives the cause outputs 0 and 1.
            /// </summary>
            public ProbeCause(ISpark spark) : base(spark, 2) { }

            /// <summary>
            /// Passes the owning spark as the invoker, which RecordingEffect records.
            /// </summary>
            public void Fire(int output) => InvokeOutput(Spark, output);
        }

        [Guid("b2c4e8f1-7a93-4d06-8e15-5f3a9c7d2e60")]
        public class RecordingEffect : Effect
        {
            public List<(string message, int times, ISpark invoker)> Calls { get; } = new();

            /// <summary>
            /// One output and two params, Message defaulting to "hello" and Times to 2, in that
            /// order, which OnEffect reads by index.
            /// </summary>
            public RecordingEffect(ISpark spark) : base(spark, 1, new Param<string>("Message", "hello"), new Param<int>("Times", 2)) { }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                Calls.Add((@params[0].GetValue<string>(), @params[1].GetValue<int>(), invoker));
                // The call is recorded before control passes on, so a chained effect runs only
                // after its predecessor has logged.
                InvokeOutput(invoker);
            }
        }
    }
}
