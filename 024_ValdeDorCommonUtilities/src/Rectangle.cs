/*
 * Immutable axis-aligned rectangle stored as a center and half-size (extents). It converts to and
 * from UnityEngine.Rect and offers factories from several anchors, padding and union operations,
 * containment and overlap tests, and a routine that computes how far to push one rectangle out of
 * another along a direction. Many operations go through MinMax, which orders the bounds per axis.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
  public readonly struct Rectangle
  {
    public float2 Center { get; }
    public float2 Extents { get; }

    public float2 Min => Center - Extents;
    public float2 Max => Center + Extents;
    public float2 Size => Extents * 2;
    public float Width => Extents.x * 2;
    public float Height => Extents.y * 2;
    public float X => Min.x;
    public float Y => Min.y;

    /// <summary>
    /// Rect(0,0,4,2) has center (2,1) and size (4,2), so it becomes center (2,1) with extents
    /// (2,1).
    /// </summary>
    public static implicit operator Rectangle(Rect rect) => new(rect.center, rect.size / 2);
    public static implicit operator Rect(Rectangle rectangle) => new(rectangle.Min, rectangle.Size);

    private Rectangle(float2 center, float2 extents)
    {
      Center = center;
      Extents = extents;
    }

    public static Rectangle CenterExtents(float2 center, float2 extents) => new(center, extents);
    public static Rectangle CenterSize(float2 center, float2 size) => new(center, size / 2);
    /// <summary>
    /// min (1,1) with size (4,2) gives center (3,2) and extents (2,1).
    /// </summary>
    public static Rectangle MinSize(float2 min, float2 size) => new(min + size / 2, size / 2);
    public static Rectangle MaxSize(float2 max, float2 size) => new(max - size / 2, size / 2);
    /// <summary>
    /// Each axis is ordered independently: min (5,0) and max (1,3) become min (1,0) and max (5,3).
    /// </summary>
    public static Rectangle MinMax(float2 min, float2 max)
    {
      float2 minValue = math.min(min, max);
      float2 maxValue = math.max(min, max);
      return MinSize(minValue, maxValue - minValue);
    }
    /// <summary>
    /// Min is set to cornerPosition - size*Crds, and Corner adds size*Crds back, so Corner(corner)
    /// of the result equals cornerPosition.
    /// </summary>
    public static Rectangle CornerSize(float2 cornerPosition, float2 size, Corner2D corner)
      => MinSize(cornerPosition - size * (float2)CornerUtilities.Crds(corner), size);
    /// <summary>
    /// Keeps the given corner of rect fixed while changing the size.
    /// </summary>
    public static Rectangle CornerSize(Rectangle rect, float2 size, Corner2D corner)
      => CornerSize(rect.Corner(corner), size, corner);
    /// <summary>
    /// Resizes about the pin so the pin keeps its relative place. With center (0,0), extents (2,2),
    /// pin (2,2) and size (2,2): relativePos is (-2,-2) and the offset is 1*(-2)/2 = -1, giving
    /// center (1,1); its max stays at (2,2).
    /// </summary>
    public static Rectangle PinSize(Rectangle rect, float2 pinPosition, float2 size)
    {
      float2 relativePos = rect.Center - pinPosition;
      float2 halfSize = size / 2;
      float2 newCenterOffset = halfSize * relativePos / rect.Extents; // This can be infinity or NaN due to extent size
      // A zero-extent axis therefore centers the result on the pin along that axis.
      newCenterOffset = math.select(0, newCenterOffset, math.isfinite(newCenterOffset)); // If not finite, set to 0
      return new Rectangle(pinPosition + newCenterOffset, halfSize);
    }
    /// <summary>
    /// Goes through MinMax, so removing more padding than the size allows swaps the bounds rather
    /// than producing a negative size.
    /// </summary>
    public static Rectangle AddPadding(Rectangle rect, Padding padding) => MinMax(rect.Min - padding.Min, rect.Max + padding.Max);
    public static Rectangle RemovePadding(Rectangle rect, Padding padding) => MinMax(rect.Min + padding.Min, rect.Max - padding.Max);
    public static Rectangle Encapsulate(Rectangle rectA, Rectangle rectB) => MinMax(math.min(rectA.Min, rectB.Min), math.max(rectA.Max, rectB.Max));
    public static Rectangle Encapsulate(Rectangle rect, float2 point) => MinMax(math.min(rect.Min, point), math.max(rect.Max, point));

    public Rectangle WithCenter(float2 center) => CenterExtents(center, Extents);
    public Rectangle WithOffset(float2 offset) => CenterExtents(Center + offset, Extents);
    public Rectangle WithExtents(float2 extents) => CenterExtents(Center, extents);
    /// <summary>
    /// Keeps Size, so WithLeft, WithRight, WithBottom and WithTop move the rectangle rather than
    /// resize it.
    /// </summary>
    public Rectangle WithLeft(float left) => MinSize(new float2(left, Min.y), Size);
    public Rectangle WithRight(float right) => MaxSize(new float2(right, Max.y), Size);
    public Rectangle WithBottom(float bottom) => MinSize(new float2(Min.x, bottom), Size);
    public Rectangle WithTop(float top) => MaxSize(new float2(Max.x, top), Size);
    public float2 Corner(Corner2D corner) => Min + Size * (float2)CornerUtilities.Crds(corner);
    /// <summary>
    /// (0,0) gives Min, (1,1) gives Max and (0.5,0.5) gives Center.
    /// </summary>
    public float2 Pin(float2 percentSizeFromMin) => Min + Size * percentSizeFromMin;

    /// <summary>
    /// Half-open: Min is inside and Max is outside on each axis.
    /// </summary>
    public bool Contains(float2 point)
    {
      return math.all(point >= Min & point < Max);
    }

    public bool NearlyContains(float2 point, float delta = 0.001f)
    {
      // Grows each side by delta before testing.
      Rectangle rectangle = CenterExtents(Center, Extents + delta);
      return rectangle.Contains(point);
    }

    public bool Contains(Rectangle rect)
    {
      // Both corners of rect must satisfy the same half-open test.
      return math.all(rect.Min >= Min & rect.Min < Max & rect.Max >= Min & rect.Max < Max);
    }

    /// <summary>
    /// When the inputs do not overlap on an axis, MinMax swaps the bounds, so the result spans the
    /// gap between them on that axis.
    /// </summary>
    public static Rectangle Intersection(Rectangle a, Rectangle b)
    {
      float2 intMax = math.min(a.Max, b.Max);
      return MinMax(math.max(a.Min, b.Min), intMax);
    }

    public static bool IsIntersecting(Rectangle a, Rectangle b)
    {
      // Strict comparisons: rectangles whose edges only touch do not count as intersecting.
      return math.all(a.Max > b.Min & b.Max > a.Min);
    }
    /// <summary>
    /// Returns the point where a ray from the center along vectorFromCenter leaves a box of these
    /// extents. A zero x component returns (0, ±extents.y). For extents (2,1) and vector (4,1), the
    /// slope is 0.25, xIntersection is (2,0.5) and yIntersection is (4,1), so (2,0.5) is returned.
    /// </summary>
    public static float2 ExtentsIntersection(float2 extents, float2 vectorFromCenter)
    {
      float2 sign = math.sign(vectorFromCenter);
      if (sign.x == 0) 
        return extents * sign;
      float2 absVector = math.abs(vectorFromCenter);
      float slope = absVector.y / absVector.x;
      float2 xIntersection = new(extents.x, extents.x * slope);
      // A slope of zero makes rcp infinite, so yIntersection is infinitely long and xIntersection
      // is chosen.
      float2 yIntersection = new(extents.y * math.rcp(slope), extents.y);
      float2 closerIntersection = math.lengthsq(xIntersection) < math.lengthsq(yIntersection)
        ? xIntersection : yIntersection;
      return closerIntersection * sign;
    }

    public static float2 IntersectionResolution(Rectangle a, Rectangle b)
    {
      if (!IsIntersecting(a, b))
        return 0;
      // Defaults to pushing along the line from a's center to b's center.
      float2 resolutionDirection = b.Center - a.Center;
      return IntersectionResolution(a, b, resolutionDirection);
    }
    /// <summary>
    /// Returns the offset to add to b's center. It first moves b so its boundary point along
    /// -direction meets a's boundary point along direction, then adds twice the exit point of any
    /// leftover overlap. For a at (0,0) and b at (1,0), both with extents (1,1) and direction
    /// (1,0): bResolution is (1,0), the leftover overlap has zero width, so (1,0) is returned and
    /// the edges just touch.
    /// </summary>
    public static float2 IntersectionResolution(Rectangle a, Rectangle b, float2 resolutionDirection)
    {
      if (!IsIntersecting(a, b))
        return 0;
      float2 centerA = ExtentsIntersection(a.Extents, resolutionDirection) + a.Center;
      float2 centerB = ExtentsIntersection(b.Extents, -resolutionDirection) + b.Center;
      float2 bResolution = centerA - centerB;
      b = b.WithCenter(b.Center + bResolution);
      Rectangle intersection = Intersection(a, b);
      float2 aResolution = ExtentsIntersection(intersection.Extents, resolutionDirection) * 2;
      return bResolution + aResolution;
    }

    public override string ToString()
    {
      return $"min ({Min.x},{Min.y}) size ({Size.x},{Size.y})";
    }

  }
}
