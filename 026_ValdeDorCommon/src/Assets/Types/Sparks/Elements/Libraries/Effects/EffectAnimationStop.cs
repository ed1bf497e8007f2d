/*
 * Stops every playing Animation component under the spark's actor, then fires output 0 at once.
 * The search uses GetComponentsInChildren, which skips inactive objects, rather than the candidate
 * lookup used by IsValid. A clip stopped this way counts as finished for any EffectAnimationPlay
 * that owns it, which then fires its own output on its next poll.
 */
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("772c87e6-7e04-4922-933e-07410edccd4b")]
    public class EffectAnimationStop : Common.Effect
    {
        private readonly GameObject _actor;

        public static bool IsValid(Spark spark)
        {
            return spark.Actor.GetCandidateComponentsInChildren<Animation>().Any();
        }
        
        public EffectAnimationStop(Spark spark)
            : base(spark, 1)
        {
            _actor = spark.Actor;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            foreach (var com in _actor?.GetComponentsInChildren<Animation>())
            {
                if (com.isPlaying)
                {
                    com.Stop();
                }
            }
            
            InvokeOutput(invoker, 0);
        }
    }
}
