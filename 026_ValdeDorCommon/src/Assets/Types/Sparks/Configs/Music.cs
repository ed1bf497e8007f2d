/*
 * Sets up a music spark. After base setup it makes Music mutually exclusive and registers effects
 * for audio playback and channel changes. It then adds volume and audio-channel traits, with the
 * channel defaulting to Music1; DeInitialize has nothing to release.
 */
#region Namespaces

using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Utilities;

#endregion

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
  public class Music : Config
  {
    #region Methods

    protected override void Initialize()
    {
      base.Initialize();

      EnforceMutualExclusivity<Music>();

      AddEffectDefinition<EffectAudio>();
      AddEffectDefinition<EffectChangeAudioChannelTrait>();
      AddTrait(typeof(Music), new TraitVolume((Spark)this));
      AddTrait(typeof(Music), new TraitAudioChannel((Spark)this, AudioChannelManager.AudioChannels.Music1));
    }

    protected override void DeInitialize()
    {
    }

    #endregion
  }
}
