/*
 * Instance data for a single tab, keeping its text component and an optional icon.
 */
using System;

using ValdeDor.Common.Framework.Windowing.Elements;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace ValdeDor.Common.Framework.Windowing.InstanceData
{
	[Serializable]
	public class TabInstanceData : BaseInstanceData
	{
		public Image TabIcon;

		public TMP_Text TabText;

		/// <summary>
		/// Destroys the text component first, then calls the base Destroy.
		/// </summary>
		public override void Destroy()
		{
			UnityEngine.Object.Destroy(TabText);
			base.Destroy();
		}

		public TabInstanceData(GameObject self, TMP_Text tabText, Image tabIcon = null) : base(self)
		{
			TabText = tabText;
			TabIcon = tabIcon;
		}
	}
}
