// Stand-in for UnityEngine.Animations (Unity is not available here): ParentConstraint's sources and
// offsets as data; it is not evaluated, so the constrained object moves only when code moves it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    [Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }

    [Serializable]
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }

        public float weight { get; set; }
    }

    public interface IConstraint
    {
        bool constraintActive { get; set; }

        int sourceCount { get; }
    }

    /// <summary>
    /// Unity's ParentConstraint also has translationAtRest, rotationAtRest, GetSources and
    /// SetSources, which this stub lacks.
    /// </summary>
    public sealed class ParentConstraint : Behaviour, IConstraint
    {
        List<ConstraintSource> m_Sources = new List<ConstraintSource>();
        List<Vector3> m_TranslationOffsets = new List<Vector3>();
        List<Vector3> m_RotationOffsets = new List<Vector3>();

        public bool constraintActive { get; set; }

        public bool locked { get; set; }

        public float weight { get; set; } = 1f;

        public Axis translationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;

        public Axis rotationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;

        public int sourceCount => m_Sources.Count;

        public int AddSource(ConstraintSource source)
        {
            m_Sources.Add(source);
            m_TranslationOffsets.Add(Vector3.zero);
            m_RotationOffsets.Add(Vector3.zero);
            return m_Sources.Count - 1;
        }

        public void RemoveSource(int index)
        {
            Check(index);
            m_Sources.RemoveAt(index);
            m_TranslationOffsets.RemoveAt(index);
            m_RotationOffsets.RemoveAt(index);
        }

        public ConstraintSource GetSource(int index)
        {
            Check(index);
            return m_Sources[index];
        }

        public void SetSource(int index, ConstraintSource source)
        {
            Check(index);
            m_Sources[index] = source;
        }

        public Vector3 GetTranslationOffset(int index)
        {
            Check(index);
            return m_TranslationOffsets[index];
        }

        public void SetTranslationOffset(int index, Vector3 value)
        {
            Check(index);
            m_TranslationOffsets[index] = value;
        }

        public Vector3 GetRotationOffset(int index)
        {
            Check(index);
            return m_RotationOffsets[index];
        }

        public void SetRotationOffset(int index, Vector3 value)
        {
            Check(index);
            m_RotationOffsets[index] = value;
        }

        void Check(int index)
        {
            if (index < 0 || index >= m_Sources.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"Constraint source index {index} is out of bounds (0-{m_Sources.Count}).");
        }
    }
}
