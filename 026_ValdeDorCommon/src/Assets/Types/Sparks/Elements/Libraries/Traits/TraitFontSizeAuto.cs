/*
 * Toggles TextMeshPro auto sizing on a spark's text components and passes control of the size to
 * and from the manual font size trait. Construction turns auto sizing on for every component with
 * an 8 to 512 range, hides the manual trait and keeps its size. Turning auto sizing off shows the
 * manual trait again and restores that size.
 */
using System;
using TMPro;
using System.Linq;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitFontSizeAuto : Common.Trait<bool>
    {
        private const bool initialValue = true;
        private readonly TMP_Text[] _textComponents;
        /// <summary>
        /// -1 means no size is remembered; a size is restored only when it is above 0.
        /// </summary>
        private float _lastFontSize = -1f;
        private readonly Spark _spark;
        public TraitFontSizeAuto(Spark spark, params TMP_Text[] textComponents) : base("Auto Font Size", initialValue)
        {
            _spark = spark;
            _textComponents = textComponents;

            var manualSizeTrait = _spark?.GetTrait<TraitFontSize>();
            if (manualSizeTrait != null)
            {
                _lastFontSize = manualSizeTrait.Value;
                manualSizeTrait.IsVisible = false;
            }

            if (_textComponents != null)
            {
                foreach (var text in _textComponents)
                {
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 8f;
                    text.fontSizeMax = 512f;
                }
            }
            
            IsVisible = textComponents != null && textComponents.Any();
        }

        public override Guid Guid => new Guid("43a590f9-76b7-43fb-a6c3-3373d031eba2");

        internal void RememberFontSize(float value)
        {
            _lastFontSize = value;
        }
        
        protected override bool OnGet()
        {
            // Reads the flag from the first component only; with none it is false.
            return _textComponents.FirstOrDefault()?.enableAutoSizing == true;
        }

        protected override void OnSet(bool value)
        {
            var manualSizeTrait = _spark?.GetTrait<TraitFontSize>();
            if (manualSizeTrait != null)
            {
                manualSizeTrait.IsVisible = !value;
                if (value)
                {
                    // Keeps the manual size that was in use just before auto sizing takes over.
                    _lastFontSize = manualSizeTrait.Value;
                }
                else if (_lastFontSize > 0f)
                {
                    // Restores the size remembered when auto sizing was turned on or last set
                    // through the manual trait.
                    manualSizeTrait.Value = _lastFontSize;
                }
            }

            foreach (var text in _textComponents)
            {
                text.enableAutoSizing = value;
            }
        }
    }
}
