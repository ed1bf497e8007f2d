// Stand-in for UnityEngine.RectTransform and RectTransformUtility (Unity is not available here): real
// rects from anchors, pivot, sizeDelta and anchoredPosition, kept when the parent's rect changes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }

        public enum Axis { Horizontal, Vertical }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_AnchoredPosition;

        /// <summary>The local position last written or read; a differing localPosition was set directly.</summary>
        Vector2 m_Synced;

        RectTransform()
        {
        }

        public delegate void ReapplyDrivenProperties(RectTransform driven);

        /// <summary>
        /// Nothing in this stub raises the event, unlike Unity, which raises it when properties
        /// driven by another component must be applied again.
        /// </summary>
        public static event ReapplyDrivenProperties reapplyDrivenProperties;

        RectTransform ParentRect => parent as RectTransform;

        /// <summary>Where anchoredPosition (0,0) lies in the parent's space.</summary>
        Vector2 AnchorReference()
        {
            RectTransform p = ParentRect;
            if (p == null)
                return Vector2.zero;
            Rect pr = p.rect;
            Vector2 anchor = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return pr.min + Vector2.Scale(pr.size, anchor);
        }

        Vector2 ParentSize => ParentRect != null ? ParentRect.rect.size : Vector2.zero;

        void Sync()
        {
            Vector2 local = localPosition;
            if (local != m_Synced)
            {
                m_AnchoredPosition = local - AnchorReference();
                m_Synced = local;
            }
        }

        void Place()
        {
            Vector3 local = localPosition;
            Vector2 xy = AnchorReference() + m_AnchoredPosition;
            localPosition = new Vector3(xy.x, xy.y, local.z);
            m_Synced = xy;
        }

        void SyncTree()
        {
            Sync();
            foreach (Transform child in this)
            {
                if (child is RectTransform rt)
                    rt.SyncTree();
            }
        }

        /// <summary>Places this rect and its children again after a change, telling those whose size changed.</summary>
        void PlaceTree(Dictionary<RectTransform, Vector2> sizes)
        {
            Place();
            foreach (Transform child in this)
            {
                if (child is RectTransform rt)
                    rt.PlaceTree(sizes);
            }

            if (sizes.TryGetValue(this, out Vector2 before) && before != rect.size)
                Tell(gameObject, "OnRectTransformDimensionsChange");
        }

        void CollectSizes(Dictionary<RectTransform, Vector2> sizes)
        {
            sizes[this] = rect.size;
            foreach (Transform child in this)
            {
                if (child is RectTransform rt)
                    rt.CollectSizes(sizes);
            }
        }

        void Change(Action change)
        {
            SyncTree();
            var sizes = new Dictionary<RectTransform, Vector2>();
            CollectSizes(sizes);
            change();
            PlaceTree(sizes);
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => Change(() => m_AnchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => Change(() => m_AnchorMax = value);
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => Change(() => m_Pivot = value);
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => Change(() => m_SizeDelta = value);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return m_AnchoredPosition;
            }
            set => Change(() => m_AnchoredPosition = value);
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector3(a.x, a.y, localPosition.z);
            }
            set
            {
                anchoredPosition = value;
                Vector3 local = localPosition;
                localPosition = new Vector3(local.x, local.y, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                Change(() =>
                {
                    m_SizeDelta -= offset;
                    m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                });
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                Change(() =>
                {
                    m_SizeDelta += offset;
                    m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                });
            }
        }

        /// <summary>The rect in this transform's own space (the pivot is the origin).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public Object drivenByObject { get; internal set; }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize;
            Change(() => m_SizeDelta[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]));
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            Change(() =>
            {
                float anchor = end ? 1f : 0f;
                m_AnchorMin[i] = anchor;
                m_AnchorMax[i] = anchor;
                m_SizeDelta[i] = size;
                m_AnchoredPosition[i] = end ? -inset - size * (1f - m_Pivot[i]) : inset + size * m_Pivot[i];
            });
        }

        /// <summary>
        /// Empty in this stub: the setters place the rect tree at once and rect is computed on each
        /// read, so no pending update is kept to force.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // A null array or one with fewer than four elements throws here, unlike Unity, which
            // logs an error and returns.
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        /// <summary>Keeps the local values (anchoredPosition) when the world position need not stay.</summary>
        public override void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parent)
                return;
            SyncTree();
            var sizes = new Dictionary<RectTransform, Vector2>();
            CollectSizes(sizes);
            base.SetParent(p, worldPositionStays);
            if (worldPositionStays)
            {
                m_Synced = new Vector2(float.NaN, float.NaN);
                sizes.Remove(this);
                foreach (Transform child in this)
                {
                    if (child is RectTransform rt)
                        rt.PlaceTree(sizes);
                }
            }
            else
                PlaceTree(sizes);

            SendParentChanged(this);
        }

        static void SendParentChanged(Transform t)
        {
            Tell(t.gameObject, "OnTransformParentChanged");
            foreach (Transform child in t)
                SendParentChanged(child);
        }

        /// <summary>Sends a message to the object's enabled behaviours, as Unity does for rect and parent changes.</summary>
        static void Tell(GameObject go, string message)
        {
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb.isActiveAndEnabled)
                    Messages.Send(mb, message);
            }
        }

        internal override void CopyTransformTo(Transform target)
        {
            Sync();
            base.CopyTransformTo(target);
            if (target is RectTransform rt)
            {
                rt.m_AnchorMin = m_AnchorMin;
                rt.m_AnchorMax = m_AnchorMax;
                rt.m_Pivot = m_Pivot;
                rt.m_SizeDelta = m_SizeDelta;
                rt.m_AnchoredPosition = m_AnchoredPosition;
                rt.m_Synced = m_Synced;
            }
        }
    }

    /// <summary>Screen, world and rect conversions; a null camera means a screen-space overlay canvas, whose world units are pixels.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos) =>
            cam != null ? cam.ScreenPointToRay(screenPos) : new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter))
                return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
                return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>
        /// Returns the rect unadjusted, unlike Unity, which snaps it to pixels on a pixel-perfect
        /// screen-space canvas.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;

        /// <summary>
        /// Returns the point unchanged, where Unity snaps it to pixels on a pixel-perfect
        /// screen-space canvas.
        /// </summary>
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            var bounds = new Bounds();
            bool first = true;
            foreach (RectTransform rt in child.GetComponentsInChildren<RectTransform>())
            {
                rt.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    Vector3 p = root.InverseTransformPoint(c);
                    if (first)
                        bounds = new Bounds(p, Vector3.zero);
                    else
                        bounds.Encapsulate(p);
                    first = false;
                }
            }

            return bounds;
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
    }
}
