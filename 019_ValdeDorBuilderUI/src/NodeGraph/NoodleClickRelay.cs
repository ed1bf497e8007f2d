/*
 * Turns left clicks on a noodle into two static events, so listeners need no reference to each
 * noodle. Clicked is raised for every left click, and DoubleClicked is raised as well when the
 * event reports two or more clicks, or when the click comes within 0.35 seconds of the previous
 * one on this relay.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using ValdeDor.Common.Utilities.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
	public sealed class NoodleClickRelay : UIBehaviour, IPointerClickHandler
	{
		private const float DOUBLE_CLICK_SECONDS = 0.35f;
		private Noodle _noodle;
		private float _lastClickTime = float.NegativeInfinity;

		public static event Action<Noodle, PointerEventData> Clicked;
		public static event Action<Noodle, PointerEventData> DoubleClicked;

		protected override void Awake()
		{
			base.Awake();
			_noodle = GetComponent<Noodle>();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;

			if (!_noodle)
				_noodle = GetComponent<Noodle>();
			if (!_noodle)
				return;

			Clicked?.Invoke(_noodle, eventData);

			// Unscaled time keeps detection working when time is scaled or paused; the initial
			// negative infinity means the first click never qualifies by timing.
			bool isDoubleClick =
				eventData.clickCount >= 2 ||
				Time.unscaledTime - _lastClickTime <= DOUBLE_CLICK_SECONDS;

			_lastClickTime = Time.unscaledTime;

			if (!isDoubleClick)
				return;

			DoubleClicked?.Invoke(_noodle, eventData);
		}
	}
}
