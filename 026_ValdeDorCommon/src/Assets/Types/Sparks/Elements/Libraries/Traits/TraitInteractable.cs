/*
 * Holds a plain 'Is Interactable' flag for a spark; setting it triggers nothing in this class.
 */
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitInteractable : Common.Trait<bool>
    {
        public TraitInteractable(Spark spark) : base("Is Interactable") { }

        public override Guid Guid => new Guid("53304848-9d8a-489d-82a9-c7714a688994");

        protected override bool OnGet()
        {
            return _value;
        }

        protected override void OnSet(bool value)
        {
        }
    }
}
