/*
 * Trigger reverses part of the Environment defaults. It stays non-collidable but becomes
 * interactable, and both toggles are shown for editing again.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Utilities;

    public class Trigger : Environment
    {
        protected override void Initialize()
        {
            base.Initialize();

            GetTrait<TraitCollidable>().Value = false;
            GetTrait<TraitCollidable>().IsVisible = true;
            GetTrait<TraitInteractable>().Value = true;
            GetTrait<TraitInteractable>().IsVisible = true;
        }
    }
}
