/*
 * Contract for finding the RectTransform to edit for a spark, wrapping edits in begin and end
 * calls, and recording a change against a starting Transformation.
 */
using ValdeDor.Common.Assets.Types.Sparks;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public interface IEditableTransformResolver
    {
        bool IsUsingEditableProxy { get; }

        bool TryGetEditableTransform(Spark spark, out RectTransform editableTransform);

        void BeginEditableTransformEdit();

        void EndEditableTransformEdit();

        bool RecordEditableTransform(Spark spark, Transformation start);
    }
}
