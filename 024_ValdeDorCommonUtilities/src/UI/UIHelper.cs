/*
 * Extension methods that read and write a RectTransform's rect in its own local space or in the
 * space of a parent some levels up. Moving, resizing, overlap tests and side-by-side placement are
 * built on those conversions. Parent space means the parent's local coordinates, derived from the
 * parent rect, the anchors and the offsets. The conversions are translations only and ignore
 * rotation and scale. Placement methods read the parent-space rect, change it through Rectangle
 * and write it back with SetParentSpaceRect. The file also lists active children and siblings and
 * maps screen points into a parent's space.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;

using float2 = Unity.Mathematics.float2;

namespace ValdeDor.Common.Utilities.UI
{
    public static class UIHelper
    {
        public static Rect GetObjectSpaceRect(this RectTransform rt)
        {
            // The local rect has its origin at the pivot, so with a centered pivot a 100x100 rect
            // has min (-50,-50).
            return rt.rect;
        }

        public static void SetObjectSpaceRect(this RectTransform rt, Rect rect)
        {
            // Setting goes through parent space because only offsetMin and offsetMax are written.
            Rectangle parentSpaceRectToSet = ConvertObjectSpaceRectToParentSpace(rt, rect);
            SetParentSpaceRect(rt, parentSpaceRectToSet);
        }

        public static Rect GetParentSpaceRect(this RectTransform rt)
        {
            var parent = (rt.parent as RectTransform);
            // Without a RectTransform parent, the object's own rect serves as the anchoring area.
            var anchoringArea = parent ? parent.GetObjectSpaceRect() : rt.GetObjectSpaceRect();

            // The bottom-left corner is the parent rect's min, plus the anchorMin share of the
            // parent size, plus offsetMin. For example, parent rect (-50,-50,100,100), anchorMin
            // (0.5,0.5) and offsetMin (5,10) give min (5,10).
            return new Rect(
                anchoringArea.min + anchoringArea.size * rt.anchorMin + rt.offsetMin,
                rt.GetObjectSpaceRect().size);
        }

        public static Rect GetParentSpaceRect(this RectTransform rt, int parentDepth)
        {
            Rectangle rect = rt.GetObjectSpaceRect();
            // Converts one level per step and stops early when an ancestor is not a RectTransform;
            // a depth of 0 or -1 leaves the object-space rect.
            for (int i = 0; i < parentDepth && rt; rt = rt.transform.parent as RectTransform, i++)
            {
                rect = rt.ConvertObjectSpaceRectToParentSpace(rect);
            }

            return rect;
        }

        public static Rect GetParentSpaceRect(this RectTransform rt, RectTransform parent)
        {
            // A parent that is not an ancestor gives depth -1, so the object-space rect is
            // returned.
            int parentDepth = GetParentDepth(rt, parent);
            return rt.GetParentSpaceRect(parentDepth);
        }

        public static void SetParentSpaceRect(this RectTransform rt, Rect rect)
        {
            var parent = (rt.parent as RectTransform);
            var anchoringArea = parent ? parent.GetObjectSpaceRect() : rt.GetObjectSpaceRect();

            // These are the anchor points in parent space; the offsets are measured from them, so
            // the anchors stay unchanged.
            Vector2 offsetMin = anchoringArea.min + anchoringArea.size * rt.anchorMin;
            Vector2 offsetMax = anchoringArea.min + anchoringArea.size * rt.anchorMax;

            // This is the inverse of GetParentSpaceRect: with anchor point (0,0) and target min
            // (5,10), offsetMin becomes (5,10).
            rt.offsetMin = rect.min - offsetMin;
            rt.offsetMax = rect.max - offsetMax;
        }

        public static void SetParentSpaceRect(this RectTransform rt, Rect rect, int parentDepth, Stack<RectTransform> preAllocatedStack = null)
        {
            if (preAllocatedStack == null)
            {
                preAllocatedStack = new Stack<RectTransform>();
            }

            preAllocatedStack.Clear();
            RectTransform parent = rt;
            for (int i = 0; i < parentDepth && parent; parent = parent.parent as RectTransform, i++)
            {
                // The object is pushed first and its ancestors after it, so popping starts at the
                // outermost level.
                preAllocatedStack.Push(parent.transform as RectTransform);
            }

            Rectangle result = rect;
            while (preAllocatedStack.TryPop(out parent))
            {
                // Each pop moves the rect one level down; the last pop is the object itself, which
                // leaves the rect in the object's own space.
                result = (Rectangle)parent.ConvertParentSpaceRectToObjectSpace(result);
            }

            // SetObjectSpaceRect converts the rect up one level into the direct parent's space and
            // writes the offsets.
            rt.SetObjectSpaceRect(result);
        }

        public static void SetParentSpaceRect(this RectTransform rt, Rect rect, RectTransform parent)
        {
            int parentDepth = GetParentDepth(rt, parent);
            rt.SetParentSpaceRect(rect, parentDepth, null);
        }

        public static int GetParentDepth(this RectTransform rt, RectTransform parent)
        {
            // IsChildOf is also true for the transform itself, which gives depth 0.
            if (!rt.transform.IsChildOf(parent))
                return -1;

            int depth = 0;
            // Counts the steps from the object up to the given parent; a grandchild gives 2.
            for (Transform current = rt; current != parent; current = current.parent)
            {
                depth++;
            }

            return depth;
        }

        public static Rect ConvertObjectSpaceRectToParentSpace(this RectTransform rectTransform, Rect rectToConvert)
        {
            Rect currentParentSpace = rectTransform.GetParentSpaceRect();
            Rect currentObjectSpace = rectTransform.GetObjectSpaceRect();

            // The offset is the difference between the rect's position in parent space and in its
            // own space. For example, object-space min (-50,-50) and parent-space min (10,20) give
            // offset (60,70).
            Vector2 offset = currentParentSpace.min - currentObjectSpace.min;

            return new Rect(rectToConvert.min + offset, rectToConvert.size);
        }

        public static Rect ConvertParentSpaceRectToObjectSpace(this RectTransform rectTransform, Rect rectToConvert)
        {
            Rect currentParentSpace = rectTransform.GetParentSpaceRect();
            Rect currentObjectSpace = rectTransform.GetObjectSpaceRect();

            Vector2 offset = currentParentSpace.min - currentObjectSpace.min;

            return new Rect(rectToConvert.min - offset, rectToConvert.size);
        }

        public static void GetActiveChildren(this RectTransform parent, List<RectTransform> children, IReadOnlyList<RectTransform> ignoreChildren)
        {
            // Reuses the caller's list after emptying it. In sibling order, it leaves out children
            // that are not a RectTransform, are inactive in the hierarchy, or are listed in
            // ignoreChildren.
            children.Clear();
            for (int i = 0; i < parent.transform.childCount; i++)
            {
                if (!(parent.transform.GetChild(i) is RectTransform rt))
                    continue;

                var isActive = rt && rt.gameObject.activeInHierarchy;
                var isIgnored = ignoreChildren != null && ignoreChildren.Contains(rt);

                if (isActive && !isIgnored)
                {
                    children.Add(rt);
                }
            }
        }

        public static void LogProperties(this RectTransform rt, string title)
        {
            if (!rt)
                return;

            Debug.Log(title);
            Debug.Log(String.Format("{0} pivot", rt.pivot));
            Debug.Log(String.Format("{0} anchoredPosition", rt.anchoredPosition));
            Debug.Log(String.Format("{0} anchorMin", rt.anchorMin));
            Debug.Log(String.Format("{0} anchorMax", rt.anchorMax));
            Debug.Log(String.Format("{0} offsetMin", rt.offsetMin));
            Debug.Log(String.Format("{0} offsetMax", rt.offsetMax));
            Debug.Log(String.Format("{0} sizeDelta", rt.sizeDelta));
            Debug.Log(String.Format("{0} rect", rt.rect));
            Debug.Log(String.Format("{0} GetObjectSpaceRect", rt.GetObjectSpaceRect()));
            Debug.Log(String.Format("{0} GetParentSpaceRect", rt.GetParentSpaceRect()));
            Debug.Log("--------");
        }

        public static Vector2 Corner(this Rect rect, Corner2D corner)
        {
            return (Vector2)((Rectangle)rect).Corner(corner);
        }

        public static void Move(this RectTransform rt, Vector2 position)
        {
            Rectangle rectSpace = rt.GetParentSpaceRect();
            // Keeps the current size and centers the rect on position, which is given in parent
            // space.
            rectSpace = Rectangle.CenterExtents(position, rectSpace.Extents);
            rt.SetParentSpaceRect(rectSpace);
        }

        public static void Move(this RectTransform rt, Vector2 cornerPosition, Corner2D corner)
        {
            Rectangle rectSpace = rt.GetParentSpaceRect();
            // Places the given corner at cornerPosition and keeps the current size.
            rectSpace = Rectangle.CornerSize(cornerPosition, rectSpace.Size, corner);
            rt.SetParentSpaceRect(rectSpace);
        }

        public static void Offset(this RectTransform rt, Vector2 offset)
        {
            Rectangle rectSpace = rt.GetParentSpaceRect();
            rectSpace = rectSpace.WithOffset(offset);
            rt.SetParentSpaceRect(rectSpace);
        }

        public static void Resize(this RectTransform rt, Vector2 size, Corner2D corner = Corner2D.LeftTop)
        {
            Rectangle rectSpace = rt.GetParentSpaceRect();
            // The new rect is built from the current one, the requested size and the given corner,
            // which is LeftTop by default.
            rectSpace = Rectangle.CornerSize(rectSpace, size, corner);
            rt.SetParentSpaceRect(rectSpace);
        }

        public static bool Intersects(this RectTransform a, RectTransform b)
        {
            // Rects under different parents are in different spaces, so they count as not
            // overlapping.
            if (a.parent != b.parent)
            {
                return false;
            }

            Rectangle rectSpaceA = a.GetParentSpaceRect();

            Rectangle rectSpaceB = b.GetParentSpaceRect();
            return rectSpaceA.Intersects(rectSpaceB);
        }

        public static bool Intersects(this RectTransform a, IEnumerable<RectTransform> collection, out RectTransform intersection)
        {
            LoopAsserter asserter = new LoopAsserter(1000);
            // Returns the first element, in enumeration order, that is not a itself and overlaps
            // it; otherwise returns false with null.
            foreach (RectTransform checkIfIntersects in collection)
            {
                if (a != checkIfIntersects && a.Intersects(checkIfIntersects))
                {
                    intersection = checkIfIntersects;
                    return true;
                }
            }

            intersection = null;
            return false;
        }

        public static void MoveToTheSideOf(this RectTransform move, RectTransform obstacle, AADirection2d sideOfObstacle, float spacing = 0)
        {
            if (move.parent != obstacle.parent)
            {
                return;
            }

            float2 normalVector = sideOfObstacle.ToDirection();

            Rectangle rectSpaceA = move.GetParentSpaceRect();

            Rectangle rectSpaceB = obstacle.GetParentSpaceRect();

            // This is the edge of move that faces the obstacle, opposite the normal.
            float2 side = rectSpaceA.Center + rectSpaceA.Extents * -normalVector;
            // Measures the gap along the normal from that edge to the obstacle's far edge;
            // multiplying by abs(normal) zeroes the other axis. For example, normal (1,0), move
            // center (0,0) extents (10,5), obstacle center (50,0) extents (20,5) give edge
            // (-10,0), obstacle edge (70,0) and projection (80,0). The new center is (80,0), so
            // move's left edge meets 70.
            float2 widthProjection = (rectSpaceB.Center + rectSpaceB.Extents * normalVector - side) * math.abs(normalVector);

            float2 spacingMove = normalVector * spacing;

            float2 directedOffset = rectSpaceA.Center + widthProjection + spacingMove;
            move.Move(directedOffset);
        }

        /// <summary>
        /// Returns all siblings.
        /// </summary>
        /// <returns>The siblings.</returns>
        public static IEnumerable<T> GetSiblings<T>(this T subject) where T : Component
        {
            // Lazily yields, in sibling order, the first T found on each other child of the
            // parent; a root object yields nothing.
            var parent = subject.transform.parent;

            if (!parent)
            {
                yield break;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                var sibling = parent.GetChild(i);

                if (sibling && sibling != subject.transform)
                {
                    if (sibling.TryGetComponent(out T siblingT))
                    {
                        yield return siblingT;
                    }
                }
            }
        }

        /// <summary>
        /// Converts the given screen point into parent space.
        /// </summary>
        /// <param name="child">Expected Parent of this Child will be used for point conversion.</param>
        /// <param name="canvas">Expected the screenPoint passing in was calculated using this canvas.</param>
        /// <param name="eventData">Event data of the active point.</param>
        public static Vector2 ScreenPointToPointInParentSpace(this RectTransform child, Canvas canvas, PointerEventData eventData)
        {
            RectTransform parent = child.parent as RectTransform;
            // In Screen Space Overlay the camera must be null; other render modes use the camera
            // that handled the press.
            bool worldSpace = canvas.renderMode != RenderMode.ScreenSpaceOverlay;

            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, worldSpace ? eventData.pressEventCamera : null, out Vector2 result);
            return result;
        }

        /// <summary>
        /// Converts the given screen point into parents space
        /// </summary>
        /// <param name="screenPoint">Target screen point to convert into UI space.</param>
        /// <param name="child">Expected Parent of this Child will be used for point conversion.</param>
        /// <param name="camera">If Null the Point will be converted as Screen Space Overlay</param>
        /// <returns>Converted Point in UI space.</returns>
        public static Vector2 ScreenPointToPointInParentSpace(Vector2 screenPoint, RectTransform child, Camera camera = null)
        {
            RectTransform parent = child.parent as RectTransform;

            // The result is in the parent's local space, the space Move works in for child; a null
            // camera treats the point as overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint, camera, out Vector2 result);
            return result;
        }
    }
}
