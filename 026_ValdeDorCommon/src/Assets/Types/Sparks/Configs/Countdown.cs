/*
 * Runs a countdown in seconds, driven by a per-frame update. In Stopped and Expired the value is
 * reloaded from a length trait. In Running, frame time is subtracted until the value reaches zero
 * and the state switches to Expired. Its causes and effects are registered at initialize.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using System;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public partial class Countdown : Config
    {
        #region State Enum

        public enum State { Stopped, Running, Expired }
        private State state;

        #endregion

        #region Current Value

        private float value = 30f;

        /// <summary>
        /// Expired reports 0 because OnUpdate refills value with the full length while Expired.
        /// </summary>
        public float CurrentValue => state switch
        {
            State.Expired => 0f,
            _ => value
        };

        #endregion

        protected override void Initialize()
        {
            base.Initialize();
            Lifecycle.OnUpdate(OnUpdate);

            _trait = new TraitAnonymous<float>("Length in Seconds", value);
            AddTrait(typeof(Countdown), _trait);

            AddCauseDefinition<CauseCountdownChangedState>();
            AddCauseDefinition<CauseCountdownChangedValue>();

            AddEffectDefinition<EffectCountdownStart>();
            AddEffectDefinition<EffectCountdownStop>();
            AddEffectDefinition<EffectCountdownIfStateIs>();
        }

        protected override void DeInitialize()
        {
            Lifecycle.OnUpdateRemove(OnUpdate);
        }


        private void OnUpdate()
        {
            switch (state)
            {
                case State.Stopped:
                case State.Expired:
                    value = _trait.Value;
                    break;
                case State.Running:
                    value -= Time.deltaTime;
                    // E.g. with 0.01 s left and a 0.02 s frame, value becomes -0.01 and the state
                    // turns Expired; the next update reloads the length.
                    if (value <= 0)
                    {
                        state = State.Expired;
                        return;
                    }
                    break;
                default:
                    // Reached only by a State value outside the three declared members.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
