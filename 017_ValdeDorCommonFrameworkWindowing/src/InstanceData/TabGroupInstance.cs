/*
 * Instance data for a tab group that also owns separate tab and panel holder objects and destroys
 * them along with itself.
 */
using System;

using ValdeDor.Common.Framework.Windowing.Elements;

using UnityEngine;

using Application = UnityEngine.Application;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Framework.Windowing.InstanceData
{
	[Serializable]
	public class TabGroupInstance : BaseInstanceData
	{
		public GameObject TabHolder;

		public GameObject PanelHolder;

		/// <summary>
		/// In the editor outside play mode, Destroy cannot be used, so DestroyImmediate removes the
		/// holders.
		/// </summary>
		public override void Destroy()
		{
			if (Application.isEditor && !Application.isPlaying)
			{
				Object.DestroyImmediate(TabHolder);
				Object.DestroyImmediate(PanelHolder);
			}
			else
			{
				Object.Destroy(TabHolder);
				Object.Destroy(PanelHolder);
			}

			base.Destroy();
		}

		public TabGroupInstance(GameObject self)
			: base(self) { }
	}
}
