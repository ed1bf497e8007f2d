/*
 * Holds the length-in-seconds trait that Countdown.Initialize creates and OnUpdate reads.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public partial class Countdown
    {
        #region Traits

        private TraitAnonymous<float> _trait;

        #endregion
    }
}
