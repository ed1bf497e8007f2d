/*
 * Portal is a scenery entity that teleports the loaded player to a destination portal, which is
 * chosen as an effect parameter. It replaces 3D rotation with a one-dimensional rotation trait. It
 * also adds an editable cooldown in seconds. On arrival, the destination starts its cooldown, so a
 * teleport effect on that destination does nothing until the cooldown expires. After each move,
 * the static OnChange event reports the player's new pose.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Architecture.Entities;
    using ValdeDor.Common.Assets.Types.Players;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Assets.Types.Utilities;
    using ValdeDor.Common.Utilities;
    using System;
    using System.Collections;
    using UnityEngine;

    public class Portal : Environment
    {
        /// <summary>
        /// TraitCooldown reads and writes these public fields instead of holding a value of its
        /// own.
        /// </summary>
        public bool IsOnCooldown;
        public float CooldownSeconds = .5f;

        private TraitCooldown _traitCooldown;

        /// <summary>
        /// The event is static, so it fires for a teleport through any portal. The new keyword
        /// hides an inherited member with the same name.
        /// </summary>
        public new static event Action<Pose> OnChange;

        protected override void Initialize()
        {
            base.Initialize();

            GetTrait<TraitAltitude>().SetValue(.5f);

            GetTrait<TraitRotation3D>().IsVisible = false;

            // Add one-dimensional rotation
            AddTrait(typeof(Entity), new TraitRotation1D(this));

            _traitCooldown = new(this);

            AddTrait(typeof(Portal), _traitCooldown);

            // EFFECTS

            AddEffectDefinition<EffectTeleport>();
        }

        public void TriggerCooldown() => _traitCooldown.TriggerCooldown();

        private class TraitCooldown : Trait<float>
        {
            private readonly Portal _portal;

            public TraitCooldown(Portal spark)
                : base("Cooldown (s)", 0)
            {
                _portal = spark;
            }

            /// <summary>
            /// Calls made while the cooldown is running are ignored, so the timer is neither
            /// restarted nor stacked.
            /// </summary>
            public void TriggerCooldown()
            {
                if (_portal.IsOnCooldown)
                    return;

                Lifecycle.StartCoroutine(Cor());
            }

            public override Guid Guid => new("1f904961-1ef7-4576-83bf-d49b455fcc59");

            protected override float OnGet() => _portal.CooldownSeconds;

            protected override void OnSet(float value) => _portal.CooldownSeconds = value;

            private IEnumerator Cor()
            {
                _portal.IsOnCooldown = true;
                // Value goes through OnGet, so the wait uses CooldownSeconds as it stands when the
                // coroutine starts.
                yield return new WaitForSeconds(Value);
                _portal.IsOnCooldown = false;
            }
        }

        // EFFECTS

        [Guid("242bd5bb-97a3-4699-9f5e-6ce1d3d26869")]
        private class EffectTeleport : Effect
        {
            private readonly Portal _portal;

            public EffectTeleport(ISpark spark)
                : base(spark, 1,
                    new Param<PortalPtr>("Destination"))
            {
                _portal = (Portal)spark;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                var destination = @params[0].GetValue<PortalPtr>();

                // The implicit conversion resolves the stored Guid. The result is null when the
                // spark it names is not a Portal.
                Portal portal = destination;

                if (portal != null)
                {
                    // This checks the source portal's own cooldown, which it received when a
                    // teleport last arrived at it.
                    if (_portal.IsOnCooldown)
                        return;

                    var player = Singleton<AssetCache>.Instance.LoadedPlayer;

                    var cc = player.Actor.GetComponentInChildren<CharacterController>();

                    portal.TriggerCooldown();

                    // The character controller is disabled around the move, because an enabled
                    // CharacterController overrides a direct transform change.
                    cc.enabled = false;

                    player.Actor.transform.SetPositionAndRotation(portal.Position, portal.Rotation);
                    OnChange?.Invoke(new Pose(portal.Position, portal.Rotation));
                    cc.enabled = true;
                }
                else
                    Debug.LogError($"Failed to relocate Player to site of Portal: {destination}");

                // Output 0 fires even when the teleport was skipped or failed.
                InvokeOutput(invoker, 0);
            }
        }
    }
}
