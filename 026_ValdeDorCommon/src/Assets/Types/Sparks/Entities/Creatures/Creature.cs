/*
 * Creature entities get two float traits, current health and maximum health, both starting at 10.
 * They also gain converse and wander effect definitions on top of the base entity setup.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Creatures
{
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Utilities;

    public class Creature : Entity
    {
        private TraitAnonymous<float> _health;
        private TraitAnonymous<float> _healthMax;

        protected override void Initialize()
        {
            base.Initialize();

            AddTrait(typeof(Creature), _health = new("Health", 10));
            AddTrait(typeof(Creature), _healthMax = new("Max Health", 10));

            AddEffectDefinition<EffectConverse>();
            AddEffectDefinition<EffectWander>();
        }
    }
}
