using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using static ValdeDor.Common.Utilities.UI.Layout.LayoutUtility;
using float2 = Unity.Mathematics.float2;

namespace ValdeDor.Common.Utilities.UI.Layout
{
  public static class LayoutFunctions
  {
		/// <summary>
		///   Adds all of the active RectTransforms in source children into destination.
		/// </summary>
		/// <remarks>
		///   Ignores children which are not RectTransforms, or inactive children.
		///   Preserves order.
		/// </remarks>
		/// <param name="source">
		///   The source to read from.
		/// </param>
		/// <param name="destination">
		///   The destination collection to write to.
		/// </param>
		/// <param name="ignore">
		///   Collection of RectTransforms which should be ignored.
		/// </param>
		public static void AddActiveChildren(RectTransform source, ICollection<RectTransform> destination, ICollection<RectTransform> ignore)
    {
      // Uses activeInHierarchy, so a child that is switched on but sits under an inactive parent
      // is skipped.
      for (int i = 0; i < source.childCount; i++)
      {
        RectTransform child = source.GetChild(i) as RectTransform;
        if (child && child.gameObject.activeInHierarchy)
        {
          if (ignore == null || !ignore.Contains(child))
          {
            destination.Add(child);
          }
        }
      }
    }

		/// <summary>
		///   Gets a size representing the largest size of all the given RectTransforms.
		/// </summary>
		public static float2 GetMaxSize(IEnumerable<RectTransform> elements)
    {
      // Each axis is maximised on its own: sizes (10,40) and (30,20) give (30,40). An empty input
      // gives negative infinity on both axes.
      float2 max = float.NegativeInfinity;
      foreach (RectTransform rt in elements)
      {
        max = math.max(max, rt.rect.size);
      }
      return max;
    }

		/// <summary>
		///   Gets the GetGUIStackLength of a collection of elements on a given axis.
		/// </summary>
		/// <param name="elements">
		///   The elements to calculate the stack length of.
		/// </param>
		/// <param name="spacing">
		///   The spacing given to this collection.
		/// </param>
		/// <param name="axis">
		///   The axis to calculate this on.
		/// </param>
		/// <returns>
		///   The stack length.
		/// </returns>
		public static float GetGUIStackLength(ICollection<RectTransform> elements, float spacing, Axis axis = Axis.Y)
    {
      int coordinate = (int)axis;
      float sum = 0;
      foreach (RectTransform child in elements)
      {
        // Sizes 10, 20 and 30 with spacing 5 give 60 + 2*5 = 70. An empty collection gives 0.
        sum += child.rect.size[coordinate];
      }
      if (elements.Count > 0)
      {
        sum += spacing * (elements.Count - 1);
      }
      return sum;
    }

		/// <summary>
		///   Gets the bounds of the given child rect transforms in their parent's space.
		/// </summary>
		/// <param name="siblings">
		///   The rect transforms to get a bounding box around. Rect transforms given should
		///   share the same parent.
		/// </param>
		/// <returns>
		///   The bounding box of the given siblings rect transform.
		/// </returns>
		public static Rectangle GetBounds(this IList<RectTransform> siblings)
    {
      if (siblings.Count == 0)
      {
        return default;
      }
      Rectangle result = UIHelper.GetParentSpaceRect(siblings[0]);
      for (int i = 1; i < siblings.Count; i++)
      {
        result = Rectangle.Encapsulate(result, UIHelper.GetParentSpaceRect(siblings[i]));
      }
      return result;
    }

    /// <summary>
    /// Stretches all the given targets to match the specified length and pins
    /// the rect tranforms to the given pinned corner.
    /// Example: Stretch(children, spacing, Axis.Y, Corner2D.LeftTop)
    ///  would stretch all children to match the Y size of the desired layout pinned
    ///  to the top left corner of each child.
    /// </summary>
    public static void Stretch(this IEnumerable<RectTransform> siblings, float length, Axis axis = Axis.X, Corner2D pinnedCorner = Corner2D.LeftTop)
    {
      foreach (RectTransform rt in siblings)
      {
        // Only the chosen axis changes; the other axis keeps its current size, and the pinned
        // corner stays where it is.
        int coordinate = (int)axis;
        float2 size = rt.rect.size;
        size[coordinate] = length;
        UIHelper.Resize(rt, size, pinnedCorner);
      }
    }

    public static void LineUpTopToBottom(this IEnumerable<RectTransform> siblings, float top, float spacing = 0)
    {
      foreach (RectTransform rectTransform in siblings)
      {
        // Each element keeps its size and has its top set to the cursor; the next top is that
        // element's bottom minus spacing. With top 0, heights 20 and 30 and spacing 5, the tops
        // are 0 and -25.
        Rectangle rect = ((Rectangle)UIHelper.GetParentSpaceRect(rectTransform)).WithTop(top);
        UIHelper.SetParentSpaceRect(rectTransform, rect);
        top = rect.Min.y - spacing;
      }
    }

    public static void LineUpLeftToRight(this IEnumerable<RectTransform> siblings, float left, float spacing = 0)
    {
      foreach (RectTransform rectTransform in siblings)
      {
        // With left 0, widths 10 and 20 and spacing 4, the lefts are 0 and 14.
        Rectangle rect = ((Rectangle)UIHelper.GetParentSpaceRect(rectTransform)).WithLeft(left);
        UIHelper.SetParentSpaceRect(rectTransform, rect);
        left = rect.Max.x + spacing;
      }
    }

    public static void JustifyLeft(this IEnumerable<RectTransform> siblings, float left)
    {
      foreach (RectTransform rectTransform in siblings)
      {
        Rectangle rect = ((Rectangle)UIHelper.GetParentSpaceRect(rectTransform)).WithLeft(left);
        UIHelper.SetParentSpaceRect(rectTransform, rect);
      }
    }

    public static void JustifyTop(this IEnumerable<RectTransform> siblings, float top)
    {
      foreach (RectTransform rectTransform in siblings)
      {
        Rectangle rect = ((Rectangle)UIHelper.GetParentSpaceRect(rectTransform)).WithTop(top);
        UIHelper.SetParentSpaceRect(rectTransform, rect);
      }
    }

    /// <summary>
    ///   Takes in a collection of RectTransforms and moves them in the
    ///   X and Y directions given by the 'Offset' variable's respective.
    ///   'x' and 'y' values.
    /// </summary>
    /// <param name="elements">
    ///   Collection of RectTransforms you wish to move in both the x and/or y direction.
    /// </param>
    /// <param name="offset">
    ///   X and Y position you wish the elements array to be offset by.
    /// </param>
    public static void Offset(this IEnumerable<RectTransform> elements, Vector2 offset)
    {
      foreach (RectTransform element in elements)
      {
        // Moves each element by its center, so its size is kept.
        Vector2 center = UIHelper.GetParentSpaceRect(element).center;
        UIHelper.Move(element, center + offset);
      }
    }
  }
}
