// Stand-in for UnityEngine.AnimationCurve, Keyframe, Gradient and their keys (Unity is not available
// here): keys and modes as data.
using System;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = outTangent = 0f;
            inWeight = outWeight = 1f / 3f;
        }

        public float time { get; set; }

        public float value { get; set; }

        public float inTangent { get; set; }

        public float outTangent { get; set; }

        public float inWeight { get; set; }

        public float outWeight { get; set; }
    }

    /// <summary>
    /// Keys and wrap modes are only stored here: Unity's AnimationCurve also has Evaluate, AddKey
    /// and MoveKey, which this stub lacks.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (Keyframe[])(value ?? new Keyframe[0]).Clone();
        }

        public int length => m_Keys.Length;

        public WrapMode preWrapMode { get; set; } = WrapMode.Clamp;

        public WrapMode postWrapMode { get; set; } = WrapMode.Clamp;
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>
    /// Unity's Gradient also has Evaluate and SetKeys, which are absent here, so the keys are only
    /// kept.
    /// </summary>
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = (GradientColorKey[])(value ?? new GradientColorKey[0]).Clone();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = (GradientAlphaKey[])(value ?? new GradientAlphaKey[0]).Clone();
        }

        public GradientMode mode { get; set; }

        public ColorSpace colorSpace { get; set; } = ColorSpace.Gamma;
    }
}
