/*
 * Resizes a RectTransform, per axis, to enclose its active children plus padding, using a
 * Burst-compiled job. The Shrinkwrap component holds a serialized ShrinkwrapJob and calls its
 * Apply method. Apply fills temporary native arrays, runs the job to completion, writes the parent
 * and child rectangles back and disposes the arrays. LayoutPerformed is raised after that.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Utilities.UI.Layout
{
	[RequireComponent(typeof(RectTransform))]
	[DisallowMultipleComponent]
	public class Shrinkwrap : UIBehaviour, ILayout, IRectTransform
	{
		/// <summary>
		/// The default minSize of (1, 1) is passed to each ShrinkwrapToBounds call.
		/// </summary>
		[SerializeField] private ShrinkwrapJob layout = new()
		{
			shrinkwrapX = true,
			shrinkwrapY = true,
			minSize = Vector2.one
		};

		[SerializeField] private List<RectTransform> ignoreChildren = new();
		private readonly List<RectTransform> children = new();

		public RectTransform RT => transform as RectTransform;

		public event EventHandler LayoutPerformed;

		public virtual void PerformLayout()
		{
			layout.Apply(RT, ignoreChildren, children);
			LayoutPerformed?.Invoke(this, EventArgs.Empty);
		}
	}

	[BurstCompile]
	[Serializable]
	internal struct ShrinkwrapJob : IJob
	{
		public NativeArray<Rectangle> parentResult;
		public NativeArray<Rectangle> childrenRectangles;

		public bool shrinkwrapX;
		public bool shrinkwrapY;
		public Padding padding;
		public Vector2 minSize;

		public void Apply(RectTransform rt, List<RectTransform> ignoreChildren = null,
			List<RectTransform> preAllocatedList = null)
		{
			// Without a supplied list a new one is made. A supplied list is cleared first, so the
			// component's reused children list holds only the children from this call.
			var activeChildren = preAllocatedList ?? new List<RectTransform>();
			activeChildren.Clear();

			parentResult = new NativeArray<Rectangle>(1, Allocator.TempJob);
			parentResult[0] = UIHelper.GetParentSpaceRect(rt);

			UIHelper.GetActiveChildren(rt, activeChildren, ignoreChildren);

			childrenRectangles =
				LayoutUtility.GetParentSpaceRectanglesOfChildren(activeChildren, 1, Allocator.TempJob);
			// Schedule copies this struct, but the native arrays point to shared memory, so the
			// results Execute writes can be read through parentResult here.
			var job = this.Schedule();
			job.Complete();

			UIHelper.SetParentSpaceRect(rt, parentResult[0]);
			LayoutUtility.SetParentSpaceRectOfChildren(activeChildren, childrenRectangles, 1);

			Dispose();
		}

		public void Execute()
		{
			var rect = parentResult[0];
			var bounds = childrenRectangles.GetBounds();

			if (shrinkwrapX)
				LayoutUtility.ShrinkwrapToBounds(ref rect, bounds, Axis.X, padding, minSize);
			if (shrinkwrapY)
				LayoutUtility.ShrinkwrapToBounds(ref rect, bounds, Axis.Y, padding, minSize);

			parentResult[0] = rect;
		}

		public void Dispose()
		{
			parentResult.Dispose();
			childrenRectangles.Dispose();
		}
	}
}
