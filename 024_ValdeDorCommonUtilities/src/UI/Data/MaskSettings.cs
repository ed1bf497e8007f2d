/*
 * Saves a Mask's showMaskGraphic flag and restores it; both methods expect a Mask, since the cast
 * yields null for any other component.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	public class MaskSettings : IComponentSettings
	{
		public Type Type => typeof(Mask);

		public bool showMaskGraphic;

		public void Save (Component component)
		{
			var m = component as Mask;
			this.showMaskGraphic = m.showMaskGraphic;
		}

		public void Load (Component component)
		{
			(component as Mask).showMaskGraphic = this.showMaskGraphic;
		}
	}

}
