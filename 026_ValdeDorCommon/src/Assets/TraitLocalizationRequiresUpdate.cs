/*
 * A boolean trait with a fixed Guid; the parameterless constructor labels it "Requires Update" and
 * starts it false, while the other takes any label and starting value.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using System;
using UnityEngine;

namespace ValdeDor.Common.Assets
{
    public class TraitLocalizationRequiresUpdate : TraitAnonymous<bool>
    {
        public TraitLocalizationRequiresUpdate() : base("Requires Update", false) { }

        public TraitLocalizationRequiresUpdate(string label, bool initialValue = false) : base(label, initialValue) { }

        public override Guid Guid => new Guid("8A72A057-EADC-4E89-9C42-2E575663A3E2");
    }
}
