/*
 * Displays text through a CompTextDisplay component and exposes its properties as traits.
 * Initialize adds the component first, because the font and alignment traits take it and the
 * anonymous traits read and write it through the getter/setter pairs below. Defaults are applied
 * by assigning each trait's Value, which flows into the component. After the base setup, raycast
 * targeting follows the interactable trait when one exists.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using System;
using TMPro;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class TextViewer : Symbol
    {
        internal Trait<string> _textTrait;
        internal Trait<float> _fontSizeTrait;
        internal Trait<bool> _autoFontSizeTrait;
        internal Trait<Color32> _colorTrait;
        internal TraitFontSelected _fontNameTrait;
        internal TraitTextAlignmentIndexBased _alignmentTrait;

        internal Action<string> OnTextValueSetDirectly;

        internal CompTextDisplay textComp;

        protected override void Initialize()
        {
            textComp = Actor.AddComponent<CompTextDisplay>();

            _fontNameTrait = new TraitFontSelected("Font Name", BundledAssetInfos, textComp);
            _textTrait = new TraitAnonymous<string>("Text", GetText, SetText);
            // Assigning Value goes through SetText, so the component shows "Text" from the start.
            // The defaults below work the same way: size 32, auto sizing off and white text.
            _textTrait.Value = "Text";

            _fontSizeTrait = new TraitAnonymous<float>("Font Size", GetFontSize, SetFontSize);
            _fontSizeTrait.Value = 32;

            _autoFontSizeTrait = new TraitAnonymous<bool>("Auto Font Size", GetAutoFontSize, SetAutoFontSize);
            _autoFontSizeTrait.Value = false;

            _colorTrait = new TraitAnonymous<Color32>("Text Color", GetTextColor, SetTextColor);
            _colorTrait.Value = Color.white;

            _alignmentTrait = new TraitTextAlignmentIndexBased(textComp, TextAlignmentOptions.TopLeft);

            AddTrait(typeof(TextViewer), _textTrait);
            AddTrait(typeof(TextViewer), _fontNameTrait);
            AddTrait(typeof(TextViewer), _autoFontSizeTrait);
            AddTrait(typeof(TextViewer), _fontSizeTrait);
            AddTrait(typeof(TextViewer), _colorTrait);
            AddTrait(typeof(TextViewer), _alignmentTrait);
            AddTrait(typeof(TextViewer), new TraitLocalization(this));
            AddTrait(typeof(TextViewer), new TraitLocalizationRequiresUpdate());

            AddEffectDefinition<EffectChangeText>();
            AddEffectDefinition<EffectAddValueToTextNumber>();
            AddEffectDefinition<EffectChangeNumberOverTime>();

            base.Initialize();

            // The interactable trait is looked up only after base.Initialize. When found, its
            // current value is applied once and every later change is mirrored, so the text
            // receives raycasts only while interactable.
            var trait = GetTrait<TraitInteractable>();
            if(trait != null)
            {
                textComp.RaycastTarget = trait.Value;

                trait.OnValueChanged += (TraitInteractable.OnValueChangedStruct onChangeStruct) => {
                    textComp.RaycastTarget = onChangeStruct.NewValue;
                };
            }
        }

        #region Text

        private string GetText()
        {
            return textComp.Text;
        }

        /// <summary>
        /// Protected so subclasses such as InventoryViewer can replace the text directly, without
        /// going through the text trait.
        /// </summary>
        protected void SetText(string val)
        {
            textComp.Text = val;
        }
        public float GetFontSize()
        {
            return textComp.FontSize;
        }

        private void SetFontSize(float size)
        {
            textComp.FontSize = size;
        }

        public bool GetAutoFontSize()
        {
            return textComp.AutoFontSizeEnabled;
        }

        private void SetAutoFontSize(bool val)
        {
            // Guarded against a missing font size trait. Turning auto sizing on hides the manual
            // size trait, and turning it off shows it again.
            if (_fontSizeTrait != null)
            {
                _fontSizeTrait.IsVisible = !val;
            }

            textComp.AutoFontSizeEnabled = val;
        }

        private Color32 GetTextColor()
        {
            return textComp.Color;
        }

        private void SetTextColor(Color32 color)
        {
            textComp.Color = color;
        }

        #endregion
    }
}
