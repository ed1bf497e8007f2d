/*
 * Keeps a capped list of sparks that other sparks can add themselves to, remove themselves from,
 * or clear, through three effects registered on this config. Each effect edits the shared data
 * list through its parent reference, then fires every CauseChanged instance on the config, then
 * passes the invoker on through output 0. The cap in max can be changed through the Maximum Items
 * trait, but it is only applied when an add runs, so lowering it leaves the list untrimmed until
 * the next add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Inventory : Config
    {
        #region Data

        /// <summary>
        /// Cap on data.Count, default 5, read by EffectAdd after each insertion.
        /// </summary>
        private int max = 5;

        /// <summary>
        /// Kept in insertion order, so index 0 holds the oldest entry, which is the first one
        /// dropped when the cap is exceeded.
        /// </summary>
        public List<Spark> data = new List<Spark>();

        #endregion

        /// <summary>
        /// Registers the change cause, the three effects and the cap trait, using the private
        /// nested types defined below.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            //
            // LibraryCause
            //
            AddCauseDefinition<CauseChanged>();
            //
            // LibraryEffect
            //
            AddEffectDefinition<EffectAdd>();
            AddEffectDefinition<EffectClear>();
            AddEffectDefinition<EffectRemove>();
            //
            // LibraryTrait
            //
            AddTrait(typeof(Inventory), new TraitAnonymous<int>("Maximum Items",
                delGet: () => max,
                delSet: val => { max = val; }, 0));
        }

        protected override void DeInitialize()
        {
        }

        #region Local Library Cause

        [Guid("0b12a826-a966-4eaf-8ca4-44374aa1ffca")]
        private class CauseChanged : Cause
        {
            public CauseChanged(ISpark spark) : base(spark)
            {
            }

            /// <summary>
            /// Fires output 0 with this config as the source, and each effect calls it after
            /// changing the list.
            /// </summary>
            public void Invoke()
            {
                InvokeOutput(Spark, 0);
            }
        }

        #endregion

        #region Local Library Effect

        [Guid("c32d114e-fd56-472a-9289-31bfd143d44e")]
        private class EffectAdd : Effect
        {
            private readonly Inventory parent;

            public EffectAdd(ISpark spark) : base(spark, 1)
            {
                parent = spark as Inventory;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // A spark that is already present is not added again, so it keeps its old position
                // in the list.
                if (!ValdeDor.Common.Utilities.CollectionExtensions.Contains<ISpark>(parent.data, invoker))
                    parent.data.Add(invoker as Spark);

                // Removes entries from the front until the list fits the cap: with max 5 and six
                // entries after an add, the entry at index 0 is removed, and with max 0 the list
                // ends up empty.
                while (parent.data.Count > parent.max)
                    parent.data.RemoveAt(0);

                foreach (var instance in parent.CauseInstances.OfType<CauseChanged>())
                    instance.Invoke();

                InvokeOutput(invoker, 0);
            }
        }

        [Guid("1a0a274c-37b8-4855-8ffc-670de7612086")]
        private class EffectClear : Effect
        {
            private readonly Inventory parent;

            public EffectClear(ISpark spark) : base(spark, 1)
            {
                parent = spark as Inventory;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                parent.data.Clear();
                foreach (var instance in parent.CauseInstances.OfType<CauseChanged>())
                    instance.Invoke();

                InvokeOutput(invoker, 0);
            }
        }

        [Guid("ce1d7907-d382-4936-817d-69ae1262b7e5")]
        private class EffectRemove : Effect
        {
            private readonly Inventory parent;

            public EffectRemove(ISpark spark) : base(spark, 1)
            {
                parent = spark as Inventory;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // CauseChanged still fires below, even when the invoker was not in the list.
                if (ValdeDor.Common.Utilities.CollectionExtensions.Contains<ISpark>(parent.data, invoker))
                    parent.data.Remove(invoker as Spark);

                foreach (var instance in parent.CauseInstances.OfType<CauseChanged>())
                    instance.Invoke();

                InvokeOutput(invoker, 0);
            }
        }

        #endregion
    }
}
