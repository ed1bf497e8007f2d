/*
 * Environment entities are static scenery. Setup turns off collision, physics, grabbing and
 * interaction, keeps the entity visible, and hides all five of those toggles from editing. Every
 * candidate renderer also stops casting and receiving shadows.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Assets.Types.Utilities;
    using ValdeDor.Common.Utilities;
    using UnityEngine;
    using UnityEngine.Rendering;

    public class Environment : Entity
    {
        protected override void Initialize()
        {
            base.Initialize();

            GetTrait<TraitCollidable>().Value = false;
            GetTrait<TraitCollidable>().IsVisible = false;
            GetTrait<TraitPhysics>().Value = false;
            GetTrait<TraitPhysics>().IsVisible = false;
            GetTrait<TraitVisible>().Value = true;
            GetTrait<TraitVisible>().IsVisible = false;
            GetTrait<TraitGrabbable>().Value = false;
            GetTrait<TraitGrabbable>().IsVisible = false;
            GetTrait<TraitInteractable>().Value = false;
            GetTrait<TraitInteractable>().IsVisible = false;

            // Turn off shadows

            foreach (var renderer in Actor.GetCandidateComponentsInChildren<Renderer>())
            {
                renderer.receiveShadows = false;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                // A renderer stays on only while the system is in the authoring state, so in any
                // other state the scenery is not drawn.
                renderer.enabled = Singleton<StateData>.Instance.CurrentState == Constants.SystemState.Authoring;
            }
        }
    }
}
