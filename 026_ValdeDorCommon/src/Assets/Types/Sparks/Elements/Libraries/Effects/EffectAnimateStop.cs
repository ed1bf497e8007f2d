/*
 * Halts every EffectAnimatePlay on the same spark by clearing its IsPlaying flag, then fires
 * output 0 at once; each motion stops on its next frame and keeps whatever offset or rotation it
 * had reached.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("720ab76e-747c-4614-a1c5-a35edc010591")]
    [Advanced]
    public class EffectAnimateStop : Effect
    {
        private readonly Spark _spark;
        
        public EffectAnimateStop(ISpark spark)
            : base(spark, 1)
        {
            _spark = spark as Spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            foreach (var c in _spark.EffectInstances)
            {
                if (c is EffectAnimatePlay playObject)
                {
                    playObject.IsPlaying = false;
                }
            }

            InvokeOutput(invoker, 0);
        }
    }
}
