/*
 * Draws a curve between two endpoints that report their own movement, and lets the user drag
 * either end. Init subscribes to both endpoints so any move marks the curve dirty, and RenderWork
 * rebuilds the four control points in parent space before the base class draws. Hovering smoothly
 * widens the line and leaving restores the width read in Awake. A drag moves the endpoint on the
 * grabbed half of the curve to the pointer and raises DragBegun, DragPerformed and DragEnding.
 */
using System.Collections;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	//	Controlled bezier uses a Noodle to connect nodes on a NoodleBoard
	//	The noodle curve is updates to be a flat curve connecting its source and target (in the plane of the NoodleBoard)
	public class Noodle : BezierCurve2dGraphic, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		#region Fields
		/// <summary>
		/// Lower bound on the handle length, used when the scaled distance along the source
		/// direction is smaller.
		/// </summary>
		[SerializeField] private float minDistanceFromSocket;
		[SerializeField] private float handleLengthValue = 0.5f;
		[SerializeField] private Vector2 sourceDirection = Vector2.down;
		[SerializeField] private Vector2 destinationDirection = Vector2.down;
		private float sourceHandleLengthScale = 1;
		private float destinationHandleLengthScale = 1;
		[SerializeField] private float hoverScale = 1.5f;
		[SerializeField] private float hoverSmoothTime = 0.1f;

		[SerializeField]
		private List<PointerEventData.InputButton> dragButtons = new List<PointerEventData.InputButton>
		{
			PointerEventData.InputButton.Left
		};

		private INotifyRectTransformChanged source;
		private INotifyRectTransformChanged destination;

		private float disabledHoverWidth;
		private Coroutine hoverRoutine;

		private readonly PointerEventArgs pointerEventArgs = new PointerEventArgs();

		/// <summary>
		/// Curve parameter of the grab point found at drag start; 0.5 or more selects the
		/// destination as the end to move.
		/// </summary>
		private float hoverT;
		private bool isDragging;
		private bool isHoverEffect;
		#endregion Publics

		#region Properties
		public static bool IsHoverAllowed { get; set; } = true;
		public INotifyRectTransformChanged Source => source;
		public INotifyRectTransformChanged Destination => destination;
		public INotifyRectTransformChanged DraggedPositionNotifier => hoverT >= 0.5f ? Destination : Source;
		#endregion Publics

		#region Events
		public event System.EventHandler<PointerEventArgs> DragBegun;
		public event System.EventHandler<PointerEventArgs> DragPerformed;
		public event System.EventHandler<PointerEventArgs> DragEnding;
		#endregion Events

		#region UIBehaviour Overrides
		protected override void Awake()
		{
			base.Awake();
			// Reapplies endpoints set before Awake; Init unsubscribes before subscribing, so
			// calling it again with the same endpoints leaves Dirty registered once.
			Init(source, destination);
			disabledHoverWidth = width;
		}
		#endregion UIBehaviour Overrides

		#region Public Methods
		public void Init(INotifyRectTransformChanged sourceTarget, INotifyRectTransformChanged destinationTarget)
		{
			if (source != null)
				source.RectTransformChanged -= Dirty;

			if (destination != null)
				destination.RectTransformChanged -= Dirty;

			source = sourceTarget;
			destination = destinationTarget;

			// With either endpoint null the new values are still stored, but nothing is subscribed
			// and Dirty and RenderWork return early.
			if (source == null || destination == null)
				return;

			source.RectTransformChanged += Dirty;
			destination.RectTransformChanged += Dirty;

			Dirty();
		}
		public void SetDirections(Vector2 sourceDirection, Vector2 destinationDirection)
		{
			this.sourceDirection = sourceDirection;
			this.destinationDirection = destinationDirection;

			Dirty();
		}
		public void SetHandleLengthScales(float sourceHandleLengthScale, float destinationHandleLengthScale)
		{
			// Negative scales are clamped to 0, which puts that handle on its endpoint.
			this.sourceHandleLengthScale = Mathf.Max(0, sourceHandleLengthScale);
			this.destinationHandleLengthScale = Mathf.Max(0, destinationHandleLengthScale);

			Dirty();
		}
		public void ResetHandleLengthScales()
		{
			sourceHandleLengthScale = 1;
			destinationHandleLengthScale = 1;

			Dirty();
		}
		public override void Dirty()
		{
			if (source == null || destination == null)
				return;

			base.Dirty();
		}
		#endregion Public Methods

		#region Graphic Overrides
		protected override void RenderWork()
		{
			if (source == null || destination == null)
				return;

			UpdateBezierPoints();
			base.RenderWork();
		}
		#endregion Graphic Overrides

		#region Private Methods
		public void Dirty(object sender, System.EventArgs e)
		{
			Dirty();
		}
		private void UpdateBezierPoints()
		{
			var worldToLocalMatrix = transform.parent ? transform.parent.worldToLocalMatrix : transform.worldToLocalMatrix;

			Vector2 sourceHandleOrigin = worldToLocalMatrix.MultiplyPoint(source.RT.position);
			Vector2 destinationHandleOrigin = worldToLocalMatrix.MultiplyPoint(destination.RT.position);

			//	determine an initial handle length before additional scaling is applied
			var projectedPosition = Vector3.Project(destinationHandleOrigin - sourceHandleOrigin, sourceDirection) + (Vector3)sourceHandleOrigin;
			// Only the part of the endpoint gap along sourceDirection counts. Example: source
			// (0,0), destination (30,-100), both directions down, handleLengthValue 0.5, minimum
			// 20: the projection has length 100, giving a handle length of 50.
			var handleLength = Mathf.Max(Vector2.Distance(sourceHandleOrigin, projectedPosition) * handleLengthValue, minDistanceFromSocket);

			//	compute the 2d bezier in node space
			var sourceHandlePosition = sourceHandleOrigin + sourceDirection.normalized * (handleLength * sourceHandleLengthScale);
			// Continuing the example, the source handle lands at (0,-50) and the destination
			// handle, set back against its direction, at (30,-50).
			var destinationHandlePosition = destinationHandleOrigin - destinationDirection.normalized * (handleLength * destinationHandleLengthScale);

			SetControlPointsInParentSpace(
				sourceHandleOrigin,
				sourceHandlePosition,
				destinationHandlePosition,
				destinationHandleOrigin
			);
		}
		public void OnPointerEnter(PointerEventData eventData)
		{
			// Entering is ignored while hover is globally disabled or during a drag; leaving
			// always switches the effect off.
			if (!IsHoverAllowed)
				return;

			if (!isDragging)
				SetHoverEffect(true);
		}
		public void OnPointerExit(PointerEventData eventData)
		{
			SetHoverEffect(false);
		}
		private IEnumerator SetWidthSmooth(float targetWidth)
		{
			// Each run starts from the current width, so a reversal picks up mid-animation; every
			// step writes the width and redraws.
			var smoother = new Smoother();

			smoother.Init(width, targetWidth, hoverSmoothTime);

			yield return smoother.SmoothEnumerator(
				smoothedWidth =>
				{
					width = smoothedWidth;
					Dirty();
				},
				delta:0.001f
			);
		}
		public void OnBeginDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			isDragging = true;

			SetHoverEffect(false);

			var dragPositionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);

			BezierCurve2d.ProjectPoint(dragPositionInParentSpace, out hoverT, out var distance);

			// One args instance is reused for all three events and its EventData is overwritten
			// each time.
			pointerEventArgs.EventData = eventData;
			DragBegun?.Invoke(this, pointerEventArgs);
		}
		public void OnDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			var dragPositionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);

			UIHelper.Move(DraggedPositionNotifier.RT, dragPositionInParentSpace);

			Dirty();
			
			pointerEventArgs.EventData = eventData;
			DragPerformed?.Invoke(this, pointerEventArgs);
		}
		public void OnEndDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			isDragging = false;
			
			pointerEventArgs.EventData = eventData;
			DragEnding?.Invoke(this, pointerEventArgs);
		}
		private void SetHoverEffect(bool on)
		{
			// A running width coroutine is stopped before a new one starts, so two animations do
			// not overlap.
			if (on && !isHoverEffect)
			{
				if (hoverRoutine != null)
					StopCoroutine(hoverRoutine);

				hoverRoutine = StartCoroutine(SetWidthSmooth(disabledHoverWidth * hoverScale));
			}
			else if (isHoverEffect)
			{
				if (hoverRoutine != null)
					StopCoroutine(hoverRoutine);

				hoverRoutine = StartCoroutine(SetWidthSmooth(disabledHoverWidth));
			}

			isHoverEffect = on;
		}
		#endregion Private Methods
	}
}
