/*
 * Audio channel trait that keeps AudioChannelManager membership in step with the channel chosen
 * for a spark. It registers through the spark's WhenActivated callback pair and records the
 * channel in _lastChannel on each set. Destroy removes the spark from the last channel, but only
 * if the registering callback has run.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits {
    public class TraitAudioChannel : TraitAnonymous<AudioChannelManager.AudioChannels> {
        private AudioChannelManager.AudioChannels _lastChannel;
        private readonly Spark _spark;
        private bool _isRegistered;

        public TraitAudioChannel(Spark spark) : this(spark, AudioChannelManager.AudioChannels.Dialog1) { }

        public TraitAudioChannel(Spark spark,
            AudioChannelManager.AudioChannels defaultValue = AudioChannelManager.AudioChannels.Dialog1) : base(
            "Audio Channel", defaultValue) {
            _spark = spark;
            _lastChannel = defaultValue;
            // The second callback removes the spark from defaultValue, the channel given at
            // construction.
            spark.WhenActivated(() => {
                    AudioChannelManager.AddToChannel(spark, defaultValue);
                    _isRegistered = true;
                },
                () => {
                    AudioChannelManager.RemoveFromChannel(spark, defaultValue.ToString());
                    _isRegistered = false;
                });
        }

        public override Guid Guid => new("d5d2c7f2-1f37-49e8-b57e-4add3c44a259");

        protected override void OnSet(AudioChannelManager.AudioChannels value) {
            // Captured before _lastChannel is overwritten, so the two callbacks swap between the
            // old and new channel. For example, right after construction previousChannel is the
            // default, the first callback moves to the new value, and the second moves back.
            var previousChannel = _lastChannel;
            _spark.WhenActivated(
                () => {
                    AudioChannelManager.SwapChannel(_spark, previousChannel.ToString(), value.ToString());
                },
                () => {
                    AudioChannelManager.SwapChannel(_spark, value.ToString(), previousChannel.ToString());
                });
            _lastChannel = value;
        }

        public override void Destroy() {
            if (_isRegistered) {
                AudioChannelManager.RemoveFromChannel(_spark, _lastChannel.ToString());
                _isRegistered = false;
            }

            base.Destroy();
        }
    }
}
