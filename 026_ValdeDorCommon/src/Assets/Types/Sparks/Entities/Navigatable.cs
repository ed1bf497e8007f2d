/*
 * Adds an Is Navigatable flag to an entity, exposed as a trait, and reports changes through
 * OnNavigationChanged.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class Navigatable : Entity
    {
        /*
         * Determines if you want to be able to navigate to this spark
         */
        public bool IsNavigatable = true;

        public Action<bool> OnNavigationChanged;

        protected override void Initialize()
        {
            base.Initialize();

            // The trait is setter-only and defaults to true; setting it stores the flag first,
            // then notifies listeners.
            AddTrait(typeof(Navigatable), new TraitAnonymous<bool>("Is Navigatable",
                delegate (bool val)
                {
                    IsNavigatable = val;
                    OnNavigationChanged?.Invoke(val);
                }, true));

            // Reports the current value once, reaching only listeners attached before Initialize
            // runs.
            OnNavigationChanged?.Invoke(IsNavigatable);
        }
    }
}
