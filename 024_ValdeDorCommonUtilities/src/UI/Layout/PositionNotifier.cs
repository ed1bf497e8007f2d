/*
 * Raises RectTransformChanged when its world position moves. It checks either every frame or
 * whenever the nearest notifier above it reports a change, so notifications pass down the
 * hierarchy.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI.Layout
{
	[RequireComponent(typeof(RectTransform))]
	public class PositionNotifier : UIBehaviour, IRectTransform, INotifyRectTransformChanged
	{
		[SerializeField] private bool checkEveryFrame;

		public RectTransform RT { get; private set; }
		private Vector3 position;

		private INotifyRectTransformChanged parent;

		public event EventHandler RectTransformChanged;

		protected override void Awake()
		{
			base.Awake();
			RT = transform as RectTransform;
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			// The search starts at the parent transform, so this component does not find itself.
			parent = transform.parent.GetComponentInParent<INotifyRectTransformChanged>();
			if (parent != null)
				parent.RectTransformChanged += CheckPosition;
		}

		protected override void OnDisable()
		{
			if (parent != null)
				parent.RectTransformChanged -= CheckPosition;
			base.OnDisable();
		}

		private void Update()
		{
			if (checkEveryFrame) CheckPosition();
		}

		public void CheckPosition(object sender, EventArgs e) => CheckPosition();

		public void CheckPosition()
		{
			var pos = transform.position;

			// The event fires only when the position has actually changed, which stops repeated
			// notifications when nothing moved.
			if (position == pos)
				return;

			position = pos;

			RectTransformChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
