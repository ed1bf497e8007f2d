/*
 * Weapon is an abstract entity with three effects: fire once, start firing and stop firing. Each
 * effect calls the matching abstract method on its owning weapon and then fires output 0.
 * Subclasses supply only the firing behaviour itself.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    using ValdeDor.Common.Architecture.Entities;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
    using ValdeDor.Common.Utilities;

    public abstract class Weapon : Entity
    {
        protected abstract void FireOnce();

        protected abstract void FireStart();

        protected abstract void FireStop();

        /// <summary>
        /// Effect definitions are added before the base setup runs, whereas the other entities here
        /// add theirs afterwards.
        /// </summary>
        protected override void Initialize()
        {
            AddEffectDefinition<EffectFireOnce>();
            AddEffectDefinition<EffectFireStart>();
            AddEffectDefinition<EffectFireStop>();

            base.Initialize();
        }


        [Guid("cb97f699-14b8-48e3-8fa9-48a688e0a5d4"), DisplayName("Fire Once")]
        private class EffectFireOnce : Effect
        {
            private readonly Weapon _spark;

            public EffectFireOnce(ISpark spark)
                : base(spark, 1)
            {
                _spark = spark as Weapon;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Control passes to the subclass, and completion is then signalled to the invoker
                // on output 0. The other two effects follow the same pattern.
                _spark.FireOnce();

                InvokeOutput(invoker, 0);
            }
        }


        [Guid("a5a870b5-4c57-4385-b056-5a7f4840453f"), DisplayName("Start Firing")]
        private class EffectFireStart : Effect
        {
            private readonly Weapon _spark;

            public EffectFireStart(ISpark spark)
                : base(spark, 1)
            {
                _spark = spark as Weapon;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                _spark.FireStart();

                InvokeOutput(invoker, 0);
            }
        }


        [Guid("9fba6ffc-37f8-4035-b13c-70c0521348f9"), DisplayName("Stop Firing")]
        private class EffectFireStop : Effect
        {
            private readonly Weapon _spark;

            public EffectFireStop(ISpark spark)
                : base(spark, 1)
            {
                _spark = spark as Weapon;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                _spark.FireStop();

                InvokeOutput(invoker, 0);
            }
        }
    }
}
