/*
 * Fires one output chosen at random and keeps the number of outputs equal to the Output Count
 * param.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("da4d34c5-0748-4b6d-b63a-a35169799d52")]
    public class ModifierRandom : Common.Modifier
    {
        public ModifierRandom(Spark spark) : base(spark, 2, new Param<int>("Output Count", 2))
        {
            // Each update clamps the count to the range 2 to 25 and writes it back, then adds
            // outputs or removes them from the end until the counts match; a count of 30 becomes
            // 25.
            Lifecycle.OnUpdate(() =>
            {
                var count = GetParams()[0].GetValue<int>();
                count = Mathf.Clamp(count, 2, 25);
                GetParams()[0].SetValue<int>(count);
                while (Outputs.Count < count)
                {
                    AddOutput();
                }

                while (Outputs.Count > count)
                {
                    RemoveOutput(Outputs.Count - 1);
                }
            });
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // Unity's integer Random.Range excludes the upper bound, so the index runs from 0 to
            // Outputs.Count - 1 with equal odds.
            InvokeOutput(invoker, Random.Range(0, Outputs.Count));
        }
    }
}
