/*
 * Instance data pairing a tab object with its panel. It destroys both, selects the tab through its
 * Toggle, and can flash the tab's text color. The flash runs as a coroutine hosted on the text
 * component, so that object must be active.
 */
using System;
using System.Collections;

using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace ValdeDor.Common.Framework.Windowing.InstanceData
{
	[Serializable]
	public class TabPanelInstance : BaseInstanceData
	{
		public GameObject TabInstance;
		public GameObject PanelInstance;

		/// <summary>
		/// The first TMP_Text under the tab; the flash changes its color and hosts the coroutine.
		/// </summary>
		private readonly Graphic _tabGraphic;
		private Color _initialColor;
		private Coroutine _coroutine;
		private const float SecondsPerFlash = 0.5f;
		
		public TabPanelInstance(GameObject tabInstance, GameObject panelInstance) : base(tabInstance)
		{
			TabInstance = tabInstance;
			PanelInstance = panelInstance;
			_tabGraphic = tabInstance.GetComponentInChildren<TMP_Text>();
		}

		public override void Destroy()
		{
			Object.Destroy(TabInstance);
			Object.Destroy(PanelInstance);
			base.Destroy();
		}

		/// <summary>
		/// A running flash is stopped and its color restored before a new one starts, so repeated
		/// calls do not leave the tab stuck mid-fade.
		/// </summary>
		public void FlashTab(Color color)
		{
			if(_coroutine != null)
			{
				_tabGraphic.StopCoroutine(_coroutine);
				_tabGraphic.color = _initialColor;
			}
			if (!_tabGraphic.gameObject || !_tabGraphic.gameObject.activeInHierarchy)
			{
				return;
			}
			_coroutine = _tabGraphic.StartCoroutine(FlashTabCoroutine(color));
		}

		private IEnumerator FlashTabCoroutine(Color color)
		{
			_initialColor = _tabGraphic.color;

			// Each half lasts SecondsPerFlash: i grows by frame time divided by 0.5, so at 60
			// frames per second about 30 frames reach the target color and about as many fade
			// back.
			for (float i = 0; i < 1; i += Time.deltaTime / SecondsPerFlash)
			{
				_tabGraphic.color = Color.Lerp(_initialColor, color, i);
				yield return null;
			}

			for (float i = 1; i > 0f; i -= Time.deltaTime / SecondsPerFlash)
			{
				_tabGraphic.color = Color.Lerp(_initialColor, color, i);
				yield return null;
			}

			_tabGraphic.color = _initialColor;
		}

		public void ShowTab()
		{
			// Does nothing when the tab has no Toggle.
			if (TabInstance.TryGetComponent(out Toggle tabToggle))
			{
				tabToggle.isOn = true;
			}
		}
	}
}
