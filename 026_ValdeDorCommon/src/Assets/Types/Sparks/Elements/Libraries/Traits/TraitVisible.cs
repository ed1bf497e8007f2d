/*
 * A visibility trait that turns the actor's GameObject on or off and passes the new state to
 * OnChange listeners.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitVisible: Trait<bool>
    {
        public Action<bool> OnChange;
        private readonly GameObject _actor;
        public TraitVisible(Spark spark) : base("Is Visible", true)
        {
            _actor = spark.Actor;
            // The trait is marked visible only when the spark has an actor to switch.
            IsVisible = _actor != null;
        }

        public override Guid Guid { get; } = new ("888f4f01-8cd1-421f-b173-c8d58fc2f980");

        protected override bool OnGet()
        {
            return _value;
        }

        protected override void OnSet(bool value)
        {
            _actor.SetActive(value);
            OnChange?.Invoke(value);
        }
    }
}
