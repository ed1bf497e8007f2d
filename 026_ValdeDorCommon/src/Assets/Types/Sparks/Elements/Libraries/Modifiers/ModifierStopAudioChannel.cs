/*
 * Stops the audio channel chosen in its one enum param through
 * AudioChannelManager.StopAudioChannel, then fires its output.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("42b9e991-486d-4438-9dca-16266650af15")]
    public class ModifierStopAudioChannel : Common.Modifier
    {
        public ModifierStopAudioChannel(Spark spark) : base(spark, 1, new Param<AudioChannelManager.AudioChannels>("Channel Name"))
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // The stop call returns before the output fires, so downstream elements run after the
            // channel has been told to stop.
            AudioChannelManager.StopAudioChannel(@params[0].GetValue<AudioChannelManager.AudioChannels>());
            InvokeOutput(invoker);
        }
    }
}
