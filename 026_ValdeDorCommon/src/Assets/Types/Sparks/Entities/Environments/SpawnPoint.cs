/*
 * SpawnPoint is a scenery entity that calls EnforceMutualExclusivity for its own type. It hides
 * scale and 3D rotation, removes the scale effect, and adds a one-dimensional rotation trait in
 * their place.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using UnityEngine;

    public class SpawnPoint : Environment
    {
        protected override void Initialize()
        {
            base.Initialize();

            this.EnforceMutualExclusivity<SpawnPoint>();

            GetTrait<TraitScale3D>().IsVisible = false;
            GetTrait<TraitRotation3D>().IsVisible = false;

            // Turn off scale
            RemoveEffectDefinition<Elements.Libraries.Effects.EffectScale>();

            // Add one-dimensional rotation
            AddTrait(typeof(Entity), new TraitRotation1D(this));
        }
    }
}
