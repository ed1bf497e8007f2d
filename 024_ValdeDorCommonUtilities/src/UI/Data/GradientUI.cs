/*
 * Turns a Unity Gradient into serializable arrays of alpha and colour keys, plus its colour space
 * and blend mode, and rebuilds a Gradient from them. Each key passes through GradientAlphaKeyData
 * or GradientColorKeyData, whose Convert methods produce the Unity key structs again. Colour is
 * carried as ColorData through its implicit conversions.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class GradientData
	{
		public GradientAlphaKeyData[] alphaKeys;
		public GradientColorKeyData[] colorKeys;
		public ColorSpace colorSpace;
		public GradientMode mode;

		public GradientData(Gradient source)
		{
			alphaKeys = new GradientAlphaKeyData[source?.alphaKeys?.Length ?? 0];
			for (var i = 0; i < alphaKeys.Length; i++)
				alphaKeys[i] = new GradientAlphaKeyData(source.alphaKeys[i]);
			
			colorKeys = new GradientColorKeyData[source?.colorKeys?.Length ?? 0];
			for (var i = 0; i < colorKeys.Length; i++)
				colorKeys[i] = new GradientColorKeyData(source.colorKeys[i]);

			// With no source, the colour space falls back to Uninitialized and the mode to Blend.
			colorSpace = source?.colorSpace ?? ColorSpace.Uninitialized;
			mode = source?.mode ?? GradientMode.Blend;
		}

		public Gradient ToGradient()
		{
			// The local arrays shadow the fields, so this. selects the stored data. Null stored
			// arrays give empty key arrays on the rebuilt gradient.
			var alphaKeys = new GradientAlphaKey[this.alphaKeys?.Length ?? 0];
			for (var i = 0; i < alphaKeys.Length; i++) 
				alphaKeys[i] = this.alphaKeys[i].Convert();

			var colorKeys = new GradientColorKey[this.colorKeys?.Length ?? 0];
			for (var i = 0; i < colorKeys.Length; i++) 
				colorKeys[i] = this.colorKeys[i].Convert();

			return new Gradient
			{
				alphaKeys = alphaKeys,
				colorKeys = colorKeys,
				colorSpace = colorSpace,
				mode = mode
			};
		}
	}

	[Serializable]
	public struct GradientColorKeyData
	{
		public ColorData color;
		public float time;

		public GradientColorKeyData(GradientColorKey source)
		{
			// The implicit Color to ColorData conversion copies all four channels.
			color = source.color;
			time = source.time;
		}

		public GradientColorKey Convert()
		{
			return new GradientColorKey(color, time);
		}
	}
	
	[Serializable]
	public struct GradientAlphaKeyData
	{
		public float alpha;
		public float time;

		public GradientAlphaKeyData(GradientAlphaKey source)
		{
			alpha = source.alpha;
			time = source.time;
		}

		public GradientAlphaKey Convert() => new (alpha, time);
	}
	
}
