/*
 * An effect labelled "Localize Sparks" that, when fired, tells its LocalizationConfig to localize
 * sparks; the params and invoking spark are ignored.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets
{
    [Guid("ff89a455-c7d3-4809-a222-879b778daefc")]
    public class EffectLocalizeSparks : Effect
    {
        private LocalizationConfig _localizationConfig;

        public EffectLocalizeSparks(LocalizationConfig config) : base(config, "Localize Sparks")
        {
            _localizationConfig = config;
        }
        
        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // A null config passed to the constructor makes the effect a no-op instead of
            // throwing.
            if (_localizationConfig == null)
            {
                return;
            }
            _localizationConfig.LocalizeSparks();
        }
    }
}
