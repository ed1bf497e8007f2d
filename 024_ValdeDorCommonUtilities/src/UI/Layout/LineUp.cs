/*
 * Arranges a RectTransform's active children in one row or column, and can resize the parent
 * around them, doing the arithmetic in a Burst-compiled job. PerformLayout copies the parent and
 * child rectangles into temporary native arrays held on the serialized job struct. It then runs
 * the job to completion, writes the results back to the transforms, frees the arrays and raises
 * LayoutPerformed. The job lines children up from the parent's top-left corner, can space them
 * evenly, shrinkwraps the chosen axes to the children's bounds and can stretch children across the
 * cross axis.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI.Layout
{
	[RequireComponent(typeof(RectTransform))]
	[DisallowMultipleComponent]
	public class LineUp : UIBehaviour, ILayout, IRectTransform
	{
		[SerializeField] private bool layoutOnStart;

		public RectTransform RT => transform as RectTransform;

		[Header("Fitting children occurs after shrinkwrapping parent.")]
		public LineUpChildrenChildren layout = new LineUpChildrenChildren
		{
			mainAxis = Axis.Y,
			autoSpacing = false,
			shrinkwrapMainAxis = true,
			shrinkwrapCrossAxis = false,
			fitChildrenCrossAxis = true,
			spacing = 10,
			padding = new Padding(10, 10, 10, 10)
		};

		public List<RectTransform> ignoreChildren = new();
		private readonly List<RectTransform> children = new();
		
		public event EventHandler LayoutPerformed;

		protected override void Start()
		{
			base.Start();

			if (layoutOnStart)
				PerformLayout();
		}

		public void PerformLayout()
		{
			// The arrays live in fields of the job struct, so they must be allocated before
			// Schedule and disposed only after the results are read back. TempJob allocations are
			// meant to be freed within a few frames.
			layout.parentResult = new NativeArray<Rectangle>(1, Allocator.TempJob);
			layout.parentResult[0] = UIHelper.GetParentSpaceRect(RT);

			UIHelper.GetActiveChildren(RT, children, ignoreChildren);

			layout.childrenRectangles =
				LayoutUtility.GetParentSpaceRectanglesOfChildren(children, 1, Allocator.TempJob);
			var job = layout.Schedule();
			// Complete blocks until Execute has run, so the results can be read within this same
			// call.
			job.Complete();

			UIHelper.SetParentSpaceRect(RT, layout.parentResult[0]);
			LayoutUtility.SetParentSpaceRectOfChildren(children, layout.childrenRectangles, 1);

			layout.Dispose();

			LayoutPerformed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// This overload matches the EventHandler signature, so a layout pass can be subscribed to
		/// another component's event.
		/// </summary>
		public void PerformLayout(object sender, EventArgs e) => PerformLayout();

		[BurstCompile]
		[Serializable]
		public struct LineUpChildrenChildren : IJob, IDisposable
		{
			public Axis mainAxis;
			public Padding padding;
			public float spacing;
			public Vector2 minSize;

			public bool autoSpacing;
			public bool shrinkwrapMainAxis;
			public bool shrinkwrapCrossAxis;
			public bool fitChildrenCrossAxis;

			public NativeArray<Rectangle> childrenRectangles;
			public NativeArray<Rectangle> parentResult;

			public void Execute()
			{
				var parentRect = parentResult[0];
				var crossAxis =
					mainAxis == Axis.X
						? Axis.Y
						: Axis.X;

				// With no children, the parent is resized to just its padding, anchored at its
				// top-left corner.
				if (childrenRectangles.Length == 0)
				{
					parentResult[0] = Rectangle.CornerSize(parentRect, padding.Size, Corner2D.LeftTop);
					return;
				}

				if (autoSpacing)
					LayoutUtility.CalculateEvenDistribution(ref padding, ref spacing, parentRect, childrenRectangles,
						mainAxis);

				LayoutUtility.LineUp(parentRect.Corner(Corner2D.LeftTop), childrenRectangles, mainAxis, padding, spacing);

				var bounds = childrenRectangles.GetBounds();

				if (shrinkwrapMainAxis)
					LayoutUtility.ShrinkwrapToBounds(ref parentRect, bounds, mainAxis, padding, minSize);

				if (shrinkwrapCrossAxis)
					LayoutUtility.ShrinkwrapToBounds(ref parentRect, bounds, crossAxis, padding, minSize);

				parentResult[0] = parentRect;

				// Stretching uses the parent rect after shrinkwrapping, so the children fill the
				// final cross-axis size.
				if (fitChildrenCrossAxis)
					LayoutUtility.StretchToBounds(parentRect, childrenRectangles, crossAxis, padding);

				parentResult[0] = parentRect;
			}

			public void Dispose()
			{
				childrenRectangles.Dispose();
				parentResult.Dispose();
			}
		}
	}
}
