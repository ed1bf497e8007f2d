/*
 * Sets the spark's audio channel trait to the channel chosen in the effect's only parameter, then
 * fires output 0. The trait is looked up once, in the constructor, and a missing trait is logged.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using static ValdeDor.Common.Utilities.IValueWrapperExtensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [GuidAttribute("b3e498fd-1eb6-4951-8370-79a23a7cfffc")]
    public class EffectChangeAudioChannelTrait : Effect
    {
        private readonly Spark _spark;
        private readonly TraitAudioChannel _audioChannelTrait;

        public EffectChangeAudioChannelTrait(ISpark iSpark) : base(iSpark, 1, new Param<AudioChannelManager.AudioChannels>("New Channel"))
        {
            // For a non-Spark, the trait field stays null and nothing is logged.
            if (iSpark is not Spark spark)
            {
                return;
            }

            _audioChannelTrait = spark.GetTrait<TraitAudioChannel>();

            if (_audioChannelTrait == null)
            {
                Debug.LogError($"[Effect Change Audio Channel] Could not find Audio Channel Trait on this spark {iSpark.GuidInstance}: {spark.NameInstance}");
            }
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // Reads the value from the params passed in, not from GetParams().
            var newChannel = @params[0].GetValue<AudioChannelManager.AudioChannels>();

            _audioChannelTrait.SetValue(newChannel);

            // Later solo plays of EffectAudio on this spark read the channel value at play time,
            // so they stop audio on the new channel.
            InvokeOutput(invoker, 0);
        }
    }
}
