/*
 * A trait holding a CorrectAnswer value; OnGet, OnSet and SetData all read or write the same
 * stored field.
 */
namespace Obderex.Sparks.Quiz
{
    using System;
    using ValdeDor.Common.Assets.Types.Sparks;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;

    public class TraitCorrectAnswerStruct : Trait<CorrectAnswer>
    {
        public TraitCorrectAnswerStruct(Spark spark, CorrectAnswer answer) : base("TraitCorrectAnswerStruct", new CorrectAnswer())
        {
        }

        /// <summary>
        /// A fixed identifier, parsed into a new Guid on each access.
        /// </summary>
        public override Guid Guid => new Guid("502237BF-1762-4F99-87AD-B00790740FD4");

        protected override CorrectAnswer OnGet()
        {
            return _value;
        }

        protected override void OnSet(CorrectAnswer value)
        {
            _value = value;
        }

        /// <summary>
        /// Writes the field directly rather than going through the OnSet override.
        /// </summary>
        public void SetData(CorrectAnswer answer)
        {
            _value = answer;
        }
    }
}
