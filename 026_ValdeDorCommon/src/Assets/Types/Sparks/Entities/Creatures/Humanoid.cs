/*
 * Humanoid runs the Creature setup unchanged and adds no traits or effects of its own.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Creatures
{
    using ValdeDor.Common.Utilities;

    public class Humanoid : Creature
    {
        protected override void Initialize()
        {
            base.Initialize();
        }
    }
}
