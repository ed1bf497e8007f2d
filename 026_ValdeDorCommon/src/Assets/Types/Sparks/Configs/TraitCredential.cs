/*
 * String trait for credentials that can be built from an initial value, from a getter and setter,
 * or from a getter alone, and whose ToJson always returns null instead of the value.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class TraitCredential : TraitAnonymous<string>
    {
        public TraitCredential(string label, string initialValue = null) : base(label, initialValue)
        {
        }

        public TraitCredential(string label, DelegateGet get, DelegateSet set) : base(label, get, set, null)
        {
        }

        public TraitCredential(string label, DelegateGet get) : base(label, get, null, null)
        {
        }

        public override string ToJson()
        {
            return null;
        }
    }
}
