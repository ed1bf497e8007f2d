/*
 * Animates a transform toward its resting local pose plus a configured offset while IsHovering is
 * true, and back to that resting pose when it turns false. Each change stops the running coroutine
 * and starts a new SmootherTransform run toward the other pose.
 */
using Unity.Mathematics;

using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	[RequireComponent(typeof(RectTransform))]
	public class HoverEffect : UIBehaviour
	{
		#region Fields
		[SerializeField] private float lerpTime = 0.1f;
		[SerializeField] private Transform targetTransform;
		[SerializeField] private TRS offset;
		[SerializeField] private TRS deltas = new TRS(
			new float3(0.001f),
			new float3(0.001f),
			new float3(0.001f)
		);

		private readonly SmootherTransform smoother = new SmootherTransform();
		private TRS start;
		private TRS end;

		private Coroutine routine;

		private bool isHover;
		#endregion Fields

		#region Properties
		public RectTransform RT => transform as RectTransform;
		public bool IsHovering
		{
			set
			{
				// The resting pose is sampled here only while not hovering and not mid-animation,
				// so a partly moved transform is not taken as the baseline.
				if (!isHover && !smoother.IsSmoothing) ResetOffsetValues();
				if (value) EnableHoverEffect();
				else DisableHoverEffect();

				isHover = value;
			}
			get => isHover;
		}
		#endregion Properties

		#region UIBehaviour Overrides
		protected override void Awake()
		{
			base.Awake();

			// Without an assigned target the effect moves this object's own transform.
			if (!targetTransform)
				targetTransform = transform;
		}
		#endregion UIBehaviour Overrides

		#region Private Methods
		public void ResetOffsetValues()
		{
			start = TRS.Local(targetTransform);
			end = start + offset;

			if (routine != null)
				StopCoroutine(routine);
		}
		private void EnableHoverEffect()
		{
			if (routine != null)
				StopCoroutine(routine);
			smoother.Init(targetTransform, end, lerpTime, deltas);
			routine = StartCoroutine(smoother.SmoothEnumerator());
		}
		private void DisableHoverEffect()
		{
			if (routine != null)
				StopCoroutine(routine);
			smoother.Init(targetTransform, start, lerpTime, deltas);
			routine = StartCoroutine(smoother.SmoothEnumerator());
		}
		#endregion Private Methods
	}
}
