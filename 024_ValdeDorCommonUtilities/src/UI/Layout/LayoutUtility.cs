using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using float2 = Unity.Mathematics.float2;

namespace ValdeDor.Common.Utilities.UI.Layout
{
  public static class LayoutUtility
  {
		/// <summary>
		///   Gets the (parent space) rectangles of all rect transforms in children.
		/// </summary>
		/// <remarks>
		///   Ensure the result gets disposed of to avoid memory leaks.
		/// </remarks>
		/// <param name="children">
		///   The rect transforms to get the rectangles of.
		/// </param>
		/// <param name="allocator">
		///   The allocation type of the result.
		/// </param>
		/// <returns>
		///   An array of the parent space rectangles of all given rect transforms.
		/// </returns>
		public static NativeArray<Rectangle> GetParentSpaceRectanglesOfChildren(IReadOnlyList<RectTransform> children, Allocator allocator)
    {
      // The caller owns the result and must dispose it. Temp allocations are only valid within the
      // current frame.
      NativeArray<Rectangle> result = new NativeArray<Rectangle>(children.Count, allocator, NativeArrayOptions.ClearMemory);
      for (int i = 0; i < result.Length; i++)
      {
        result[i] = UIHelper.GetParentSpaceRect(children[i]);
      }

      return result;
    }

		/// <summary>
		///   Gets the (parent space) rectangles of all rect transforms in children.
		/// </summary>
		/// <remarks>
		///   Ensure the result gets disposed of to avoid memory leaks.
		/// </remarks>
		/// <param name="children">
		///   The rect transforms to get the rectangles of.
		/// </param>
		/// <param name="parentDepth"></param>
		/// <param name="allocator">
		///   The allocation type of the result.
		/// </param>
		/// <returns>
		///   An array of the parent space rectangles of all given rect transforms.
		/// </returns>
		public static NativeArray<Rectangle> GetParentSpaceRectanglesOfChildren(IReadOnlyList<RectTransform> children, int parentDepth, Allocator allocator)
    {
      NativeArray<Rectangle> result = new NativeArray<Rectangle>(children.Count, allocator, NativeArrayOptions.ClearMemory);
      for (int i = 0; i < result.Length; i++)
      {
        result[i] = UIHelper.GetParentSpaceRect(children[i], parentDepth);
      }

      return result;
    }

		/// <summary>
		///   Sets the parent space rectangles of the given children.
		/// </summary>
		/// <remarks>
		///   Only calculates up until the lesser lenght of the two parameters is reached.
		/// </remarks>
		/// <param name="children">
		///   The children to set the parent space rect of.
		/// </param>
		/// <param name="rectangles">
		///   The rectangles to set.
		/// </param>
		public static void SetParentSpaceRectOfChildren(IReadOnlyList<RectTransform> children, NativeArray<Rectangle> rectangles)
    {
      // Entries beyond the shorter of the two lengths are ignored.
      int count = math.min(children.Count, rectangles.Length);
      for (int i = 0; i < count; i++)
      {
        UIHelper.SetParentSpaceRect(children[i], rectangles[i]);
      }
    }

		/// <summary>
		///   Sets the parent space rectangles of the given children.
		/// </summary>
		/// <remarks>
		///   Only calculates up until the lesser lenght of the two parameters is reached.
		/// </remarks>
		/// <param name="children">
		///   The children to set the parent space rect of.
		/// </param>
		/// <param name="rectangles">
		///   The rectangles to set.
		/// </param>
		/// <param name="parentDepth"></param>
		public static void SetParentSpaceRectOfChildren(IReadOnlyList<RectTransform> children, NativeArray<Rectangle> rectangles, int parentDepth)
    {
      int count = math.min(children.Count, rectangles.Length);
      for (int i = 0; i < count; i++)
      {
        UIHelper.SetParentSpaceRect(children[i], rectangles[i], parentDepth, null);
      }
    }

		/// <summary>
		///   Calculates even distribution for a group of children and updates padding/spacing to
		///   adequately distribute the given children.
		/// </summary>
		/// <param name="padding">
		///   The padding of the given layout. Updated internally to distribute children.
		/// </param>
		/// <param name="spacing">
		///   The spacing of the given layout. Updated internally to distribute children.
		/// </param>
		/// <param name="container">
		///   The parent space bounds of the layout.
		/// </param>
		/// <param name="rectangles">
		///   The parent space bounds of the children
		/// </param>
		/// <param name="axis">
		///   The axis to calculate on
		/// </param>
		public static void CalculateEvenDistribution(ref Padding padding, ref float spacing, in Rectangle container, NativeArray<Rectangle> rectangles, in Axis axis)
    {
      // A single child is centered by adjusting padding, and spacing is left as it is.
      if (rectangles.Length == 1)
      {
        AdjustPaddingToCenterContent(ref padding, container.Size, rectangles[0].Size, axis);
        return;
      }
      int coordinate = (int)axis;
      float totalContentSize = 0;
      foreach (Rectangle rectangle in rectangles)
      {
        totalContentSize += rectangle.Size[coordinate];
      }
      float remainingSpace = container.Size[coordinate] - padding.Min[coordinate] - padding.Max[coordinate] - totalContentSize;
      // Example: a container of 100 with padding 10 on each side and children of 20 and 30 leaves
      // 30 of space, and with two children the gap is 30.
      float gap = remainingSpace / (rectangles.Length - 1);
      // A non-finite gap becomes 0. Spacing only ever grows; it never drops below the value passed
      // in.
      gap = math.select(0, gap, math.isfinite(gap));
      spacing = math.max(spacing, gap);
    }

    /// <summary>
    ///   Subtracts center from padding on the given axis.
    /// </summary>
    public static void AdjustPaddingToCenterContent(ref Padding padding, float2 containerSize, float2 contentSize, Axis axis)
    {
      // Example: a container width of 100, content of 40 and padding of 10 on each side leave 40,
      // so each side grows by 20 to 30. If the remaining space is negative, the padding shrinks.
      float2 remainingSpace = containerSize - contentSize - padding.LeftTop - padding.RightBottom;
      switch (axis)
      {
        case Axis.X:
          padding.left += remainingSpace.x / 2;
          padding.right += remainingSpace.x / 2;
          break;
        case Axis.Y:
          padding.bottom += remainingSpace.y / 2;
          padding.top += remainingSpace.y / 2;
          break;
      }
    }

		/// <summary>
		///   This method is intended to be used by LayoutPerformed event listeners
		///   to update associated layouts. It arranges the given parent RectTransform's
		///   children as specified.
		/// </summary>
		/// <param name="parentRT">
		///   The RectTransform containing the layout's children.
		/// </param>
		/// <param name="axis">
		///   The desired layout direction to lay along.
		///   (X Left to Right), (Y Top to Bottom)
		/// </param>
		/// <param name="padding">
		///   The padding to use between the bounding box of the layout
		///   and the bounding box of its contents.
		/// </param>
		/// <param name="spacing">
		///   The spacing between the the contents in the layout.
		/// </param>
		/// <param name="ignoreChildren">
		///   Children to exclude from the layout calculations. Will not adjust these children.
		/// </param>
		/// <param name="preAllocatedList">
		///   A list to use for storing things. This is internally cleared.
		///   This parameter is optional to avoid garbage collection when layout is performed
		///   when elements are added and removed. Passing in a list can avoid GC by not
		///   needing to allocate a List and return it every time LineUp is called.
		/// </param>
		public static void LineUp(RectTransform parentRT, Axis axis, Padding padding, float spacing, IReadOnlyList<RectTransform> ignoreChildren = null, List<RectTransform> preAllocatedList = null)
    {
      if (preAllocatedList == null)
      {
        preAllocatedList = new List<RectTransform>();
      }
      // The list is cleared first, so a reused list never carries old entries.
      preAllocatedList.Clear();
      UIHelper.GetActiveChildren(parentRT, preAllocatedList, ignoreChildren);
      NativeArray<Rectangle> rectangles = GetParentSpaceRectanglesOfChildren(preAllocatedList, Allocator.Temp);
      // The start point comes from the parent's own rect, while the children's rectangles are in
      // parent space.
      LineUp(UIHelper.GetObjectSpaceRect(parentRT).Corner(Corner2D.LeftTop), rectangles, axis, padding, spacing);
      SetParentSpaceRectOfChildren(preAllocatedList, rectangles);
    }

		/// <summary>
		///   Arranges rectangles in the following ways:
		///   - If the axis is X
		///     - Arranges them horizontally from left to right.
		///     - This pads using 'padding.Left' at "leftTopCorner.X".
		///     - Matches the Y size of the parameter 'size'.
		///   - If the axis is Y
		///     - Arranges them vertically from top to bottom.
		///     - This pads using 'padding.Top' at "leftTopCorner.Y".
		///     - Matches the X size of the parameter 'size'.
		/// </summary>
		/// <param name="leftTopCorner">
		///   The top left corner this layout will start at.
		/// </param>
		/// <param name="axis">
		///   The desired axis to arrange the rectangles on.
		/// </param>
		/// <param name="elements">
		///   The rectangles to arrange.
		/// </param>
		/// <param name="padding">
		///   The padding to use on the axis and the cross-axis.
		///   This function uses the leftTopCorner coordinates as a starting offset.
		/// </param>
		/// <param name="spacing">
		///   The spacing along the given axis to use between elements.
		/// </param>
		public static void LineUp(float2 leftTopCorner, NativeArray<Rectangle> elements, Axis axis, Padding padding, float spacing)
    {
      int coordinate = (int)axis;
      // y grows upward, so top padding moves the start point down. A corner of (0,100) with
      // padding (5,10) starts at (5,90).
      float2 point = leftTopCorner + padding.LeftTop * new float2(1, -1);
      float2 elementSpacing = new float2(spacing, -spacing);
      // Spacing is zeroed on the cross axis so every element lines up at the same cross-axis
      // start.
      elementSpacing[1 - coordinate] = 0;
      // The cursor advances from the right-top corner along X, or from the left-bottom corner
      // along Y.
      Corner2D axisSizeRefCorner = axis == Axis.X ? Corner2D.RightTop : Corner2D.LeftBottom;
      // Performs a single pass over all elements.
      // Keeps track of a cursor (maintained in the "point" variable) and updates it
      // to the next new position based off the current point's position, using the
      // previous element's size to determine positioning.
      for (int i = 0; i < elements.Length; i++)
      {
        Rectangle element = elements[i];
        // An element with a zero width or height is not moved and takes up no slot or spacing.
        if (element.Size.x == 0 || element.Size.y == 0)
        {
          continue;
        }
        // Elements keep their size; only their position changes.
        element = Rectangle.CornerSize(point, element.Size, Corner2D.LeftTop);
        elements[i] = element;
        // Along X, a start of 5 with widths 10 and 20 and spacing 4 gives lefts of 5 and 19.
        point = element.Corner(axisSizeRefCorner) + elementSpacing;
      }
    }

		/// <summary>
		///   Arranges the given elements inside the LeftTop corner of the container using a spacing amount
		///   on the desired axis off the given container position and padding.
		/// </summary>
		/// <param name="container">
		///   The bounding box all elements must fit in.
		/// </param>
		/// <param name="elements">
		///   The elements to arrange.
		/// </param>
		/// <param name="axis">
		///   The axis to arrange the elements on.
		/// </param>
		/// <param name="padding">
		///   The padding to use inside the given bounding box.
		/// </param>
		/// <param name="spacing">
		///   The spacing between elements
		/// </param>
		public static void LineUp(Rectangle container, NativeArray<Rectangle> elements, Axis axis, in Padding padding, float spacing)
    {
      LineUp(container.Corner(Corner2D.LeftTop), elements, axis, padding, spacing);
    }

		/// <summary>
		///   Arranges the given elements inside the center of the container using a spacing amount
		///   on the desired axis off the given container position and padding.
		/// </summary>
		/// <param name="container">
		///   The bounding box all elements must fit in.
		/// </param>
		/// <param name="elements">
		///   The elements to arrange.
		/// </param>
		/// <param name="axis">
		///   The axis to arrange the elements on.
		/// </param>
		/// <param name="padding">
		///   The padding to use inside the given bounding box.
		/// </param>
		/// <param name="spacing">
		///   The spacing between elements
		/// </param>
		public static void LineUpCentered(Rectangle container, NativeArray<Rectangle> elements, Axis axis, in Padding padding, float spacing)
    {
      // Afterwards the whole row is shifted so that the midpoint of the row's bounds sits on the
      // padded container's center. A row spanning 0 to 40 has a midpoint of 20, and a padded
      // center of 50 shifts every element by 30.
      LineUp(container.Corner(Corner2D.LeftTop), elements, axis, padding, spacing);
      int coordinate = (int)axis;
      float average = GetBounds(elements).Center[coordinate];
      Rectangle paddedContainer = Rectangle.RemovePadding(container, padding);
      float offset = paddedContainer.Center[coordinate] - average;
      for (int i = 0; i < elements.Length; i++)
      {
        Rectangle element = elements[i];
        float2 newCenter = element.Center;
        newCenter[coordinate] += offset;
        elements[i] = Rectangle.CenterExtents(newCenter, element.Extents);
      }
    }

		/// <summary>
		///   Gets the "bounding box" (encapsulating rectangle) of the given rectangles.
		/// </summary>
		/// <remarks>
		///   This operation assumes all rectangles are in the same space.
		/// </remarks>
		/// <param name="rectangles">
		///   The rectangles to get the encapsulating rectangle of.
		/// </param>
		/// <returns>
		///   The "bounding box" (encapsulating rectangle) of the given rectangles.
		/// </returns>
		public static Rectangle GetBounds(this NativeArray<Rectangle> rectangles)
    {
      // An empty array gives the default rectangle.
      Rectangle bounds = rectangles.Length > 0 ? rectangles[0] : default;
      for (int i = 1; i < rectangles.Length; i++)
      {
        bounds = Rectangle.Encapsulate(bounds, rectangles[i]);
      }

      return bounds;
    }

    /// <summary>
    ///   Shrinkwraps the given target rect using the given bounds, axis,
    ///   padding, and minSize. Modifies target in place.
    /// </summary>
    ///
    /// <remarks>
    ///   This function only works in parent space, and uses the anchored
    ///   position of the given rectangle to determine sizing. This does not
    ///   take other anchor positions (such as pivot or actual anchors) into account.
    /// </remarks>
    ///
    /// <param name="target">
    ///   The rectangle to adjust to the given bounds.
    /// </param>
    /// <param name="bounds">
    ///   The encapsulating rectangle of elements to wrap around.
    /// </param>
    /// <param name="axis">
    ///   The axis to fix, or maintain current size on. For example,
    ///   if the axis is set to X, then the sides will be fitted to
    ///   the elements using padding to inset, and maintain the currenly
    ///   set Y of target before calling this function.
    /// </param>
    /// <param name="padding">
    ///   The padding to use when wrapping around bounds.
    /// </param>
    /// <param name="minSize">
    ///   Sets a sizing "floor". If, using target and padding,
    ///   Shrinkwrap could result in a size less than this value,
    ///   the elements will instead be clamped to this value. Does
    ///   not bound the target, only sets a minimum size.
    /// </param>
    public static void ShrinkwrapToBounds(ref Rectangle target, in Rectangle bounds, in Axis axis, in Padding padding, in float2 minSize)
    {
      int coordinate = (int)axis;
      // Only the chosen axis is fitted to the bounds plus padding; the other axis keeps the
      // target's current edges.
      float2 min = bounds.Min - padding.Min;
      float2 max = bounds.Max + padding.Max;
      min[1 - coordinate] = target.Min[1 - coordinate];
      max[1 - coordinate] = target.Max[1 - coordinate];
      target = Rectangle.MinMax(min, max);
      // minSize acts as a floor, and the left-top corner stays fixed, so any extra size grows to
      // the right and downward. For example, a fitted size of (40,10) with a minSize of (50,20)
      // becomes (50,20).
      float2 newSize = math.max(target.Size, minSize);
      target = Rectangle.CornerSize(target, newSize, Corner2D.LeftTop);
    }

    /// <summary>
    ///   Stretch all elements to match the bounds' axis max width.
    /// </summary>
    ///
    /// <remarks>
    ///   This function only works in parent space, and uses the anchored
    ///   position of the given rectangle to determine sizing. This does not
    ///   take other anchor positions (such as pivot or actual anchors) into account.
    /// </remarks>
    ///
    /// <param name="bounds">
    ///   The bounding rectangle to match.
    /// </param>
    /// <param name="targets">
    ///   The rectangles to size to bounds.
    /// </param>
    /// <param name="axis">
    ///   The axis to fix the start to. For example, if the axis is set to X,
    ///   then the left side of each target is fixed.
    /// </param>
    /// <param name="padding">
    ///   The padding to use when wrapping around bounds.
    /// </param>
    public static void StretchToBounds(in Rectangle bounds, NativeArray<Rectangle> targets, in Axis axis, in Padding padding)
    {
      int coordinate = (int)axis;
      float2 boundsLeftTop = bounds.Corner(Corner2D.LeftTop);
      int2 sign = new int2(1, -1);
      for (int i = 0; i < targets.Length; i++)
      {
        Rectangle target = targets[i];
        float2 newLeftTop = target.Corner(Corner2D.LeftTop);
        // Places the left or top edge at the bounds' start plus padding; the sign flips y so that
        // top padding moves downward.
        newLeftTop[coordinate] = (boundsLeftTop + padding.LeftTop * sign)[coordinate];
        float2 newSize = target.Size;
        // A bounds width of 100 with padding of 10 and 5 gives each target a width of 85.
        newSize[coordinate] = bounds.Size[coordinate] - padding.Min[coordinate] - padding.Max[coordinate];
        targets[i] = Rectangle.CornerSize(newLeftTop, newSize, Corner2D.LeftTop);
      }
    }
  }
}
