/*
 * A serializable RGBA float struct that converts implicitly to and from UnityEngine.Color, copying
 * each channel unchanged.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public struct ColorData
	{
		public float r, g, b, a;

		public static implicit operator Color(ColorData c) => new Color(c.r, c.g, c.b, c.a);
		public static implicit operator ColorData(Color c) => new () { r = c.r, g = c.g, b = c.b, a = c.a };
	}
}
