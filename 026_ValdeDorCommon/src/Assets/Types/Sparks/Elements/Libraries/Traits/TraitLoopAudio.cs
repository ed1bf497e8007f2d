/*
 * Forwards a 'Loop Audio?' flag to a CompAudio taken from the spark's actor or passed in directly.
 * Without a CompAudio, only the base class handles the value.
 */
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitLoopAudio : TraitAnonymous<bool>
    {
        private readonly CompAudio _compAudio;

        public TraitLoopAudio(Spark spark) : base("Loop Audio?", false)
        {
            _compAudio = spark.Actor.GetComponent<CompAudio>();
        }
        
        public TraitLoopAudio(CompAudio audioComp) : base("Loop Audio?", false)
        {
            _compAudio = audioComp;
        }

        protected override void OnSet(bool value)
        {
            if (_compAudio != null)
            {
                _compAudio.SetLoop(value);
            }
            
            base.OnSet(value);
        }
    }
}
