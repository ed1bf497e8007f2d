/*
 * Destroys the spark that owns this effect when triggered, and fires no output.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects {
    [Guid("ee3f4c19-97b1-4c38-95ae-5d828498b10a")]
    [Advanced]
    public class EffectDestroy : Effect {
        private readonly Spark _spark;
        
        public EffectDestroy(ISpark spark) : base(spark) {
            // The cast gives null for an ISpark that is not a Spark, and OnEffect then does
            // nothing.
            _spark = spark as Spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            _spark?.Destroy();
        }
    }
}
