/*
 * An effect with one output that resets the owning quiz spark when the spark supports reset, then
 * passes control on.
 */
namespace Obderex.Sparks.Quiz
{
    using ValdeDor.Common.Assets.Types.Sparks;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
    using ValdeDor.Common.Utilities;

    [Guid("6085E340-0A31-446D-BB86-C54F768DDCDA")]
    [DisplayName("Reset Quiz")]
    public class EffectReset : Effect
    {
        private readonly IQuizSparkReset _spark;

        public EffectReset(Spark spark) : base(spark, 1)
        {
            _spark = spark as IQuizSparkReset;
        }

        protected override void OnEffect(Param[] @params, ValdeDor.Common.Architecture.Entities.ISpark invoker)
        {
            if (_spark != null) _spark.Reset();
            // Output 0 fires even when the spark has no reset, so the chain after this effect
            // still runs.
            InvokeOutput(invoker, 0);
        }
    }
}
