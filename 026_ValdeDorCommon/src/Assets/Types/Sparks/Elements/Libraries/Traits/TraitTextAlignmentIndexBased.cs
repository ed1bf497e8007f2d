/*
 * Stores text alignment as a position in the list that Enum.GetValues returns for
 * TextAlignmentOptions, carried in the enum type itself. It converts between that index and the
 * real alignment held by the text display component.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using TMPro;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitTextAlignmentIndexBased: Trait<TextAlignmentOptions>
    {
        private readonly CompTextDisplay _textComp;

        /// <summary>
        /// The default alignment is written straight to the component rather than through OnSet,
        /// and a null display is skipped here.
        /// </summary>
        public TraitTextAlignmentIndexBased(CompTextDisplay display, TextAlignmentOptions defaultValue) : base("Text Alignment", 0)
        {
            _textComp = display;
            if (_textComp != null)
            {
                _textComp.Alignment = defaultValue;
            }
        }

        public override Guid Guid { get; } = new("8a5c39a3-2a14-4f7c-a0a3-a8b0fa0db330");

        protected override TextAlignmentOptions OnGet()
        {
            var alignment = _textComp.Alignment;
            // If the current alignment is the third entry of that list, this returns 2 as a
            // TextAlignmentOptions. An alignment that is not in the list gives -1.
            return (TextAlignmentOptions)Array.IndexOf(Enum.GetValues(typeof(TextAlignmentOptions)), alignment);
        }

        protected override void OnSet(TextAlignmentOptions index)
        {
            var choices = Enum.GetValues(typeof(TextAlignmentOptions));
            TextAlignmentOptions enumValue;
            // Values from the count up are taken as raw enum values, which lets stored raw
            // alignments pass through.
            if ((int)index >= choices.Length ) {
                enumValue = index;
            } else {
                enumValue = (TextAlignmentOptions) choices.GetValue((int) index);
            }
            _textComp.Alignment = enumValue;
        }
    }
}
