/*
 * Mirrors a Unity AnimationCurve as plain serializable fields so it can be stored and rebuilt. The
 * constructor copies each keyframe into a KeyframeData and records both wrap modes.
 * ToAnimationCurve reverses this: it converts each KeyframeData back into a Keyframe and assigns
 * the array and the wrap modes to a new curve.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class AnimationCurveData
	{
		public KeyframeData[] keys;
		public WrapMode postWrapMode;
		public WrapMode preWrapMode;

		public AnimationCurveData(AnimationCurve source)
		{
			// A null source, or a source with null keys, gives an empty array instead of throwing,
			// so the loop runs zero times and both wrap modes fall back to Default.
			keys = new KeyframeData[source?.keys?.Length ?? 0];
			for (var i = 0; i < keys.Length; i++)
				keys[i] = new KeyframeData(source.keys[i]);

			postWrapMode = source?.postWrapMode ?? WrapMode.Default;
			preWrapMode = source?.preWrapMode ?? WrapMode.Default;
		}

		public AnimationCurve ToAnimationCurve()
		{
			// A null keys array gives a curve with no keyframes.
			var keyframes = new Keyframe[keys?.Length ?? 0];
			for (var i = 0; i < keyframes.Length; i++)
				keyframes[i] = keys[i].Convert();

			return new AnimationCurve
			{
				keys = keyframes,
				postWrapMode = postWrapMode,
				preWrapMode = preWrapMode
			};
		}
	}

	[Serializable]
    public struct KeyframeData
    {
        public float inTangent;
        public float inWeight;
        public float outTangent;
        public float outWeight;
        public float time;
        public float value;

        public KeyframeData(Keyframe source)
        {
            inTangent = source.inTangent;
            inWeight = source.inWeight;
            outTangent = source.outTangent;
            outWeight = source.outWeight;
            time = source.time;
            value = source.value;
        }

        public Keyframe Convert()
        {
            return new Keyframe
            {
                inTangent = inTangent,
                inWeight = inWeight,
                outTangent = outTangent,
                outWeight = outWeight,
                time = time,
                value = value
            };
        }
    }
}
