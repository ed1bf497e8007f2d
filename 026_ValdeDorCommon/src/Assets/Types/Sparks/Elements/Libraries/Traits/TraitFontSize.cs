/*
 * Exposes the font size of one or more TextMeshPro components as a float trait, working with the
 * auto-size trait on the same spark. It is shown only when there are components and auto sizing is
 * off. It reads the size from the first component and writes it to all of them.
 */
using System;
using TMPro;
using System.Linq;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitFontSize : Common.Trait<float>
    {
        private readonly TMP_Text[] _textComponents;
        private readonly Spark _spark;
        public TraitFontSize(Spark spark, params TMP_Text[] textComponents) : base("Font Size", 0f)
        {
            _spark = spark;
            _textComponents = textComponents;
            var autoSizeTrait = spark.GetTrait<TraitFontSizeAuto>();
            var autoSizeOn = autoSizeTrait?.Value ?? false;
            IsVisible = textComponents != null && textComponents.Any() && !autoSizeOn;
        }

        public override Guid Guid => new Guid("31a9a2f4-8bb5-46c4-bca4-966e42530691");

        protected override float OnGet()
        {
            // With no components this reads 0.
            return _textComponents.FirstOrDefault()?.fontSize ?? 0f;
        }

        protected override void OnSet(float value)
        {
            var autoSizeTrait = _spark.GetTrait<TraitFontSizeAuto>();
            if (autoSizeTrait != null)
            {
                // The auto-size trait keeps this size so it can restore it when auto sizing is
                // turned off.
                autoSizeTrait.RememberFontSize(value);
            }

            foreach (var text in _textComponents)
            {
                text.fontSize = value;
            }
        }
    }
}
