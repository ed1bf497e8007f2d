// Stand-in for UnityEngine.UI.GraphicRaycaster (Unity is not available here): hit-tests the rects of the
// canvas's raycast-target graphics at the pointer's screen position, topmost (last drawn) first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        [SerializeField] bool m_IgnoreReversedGraphics = true;
        /// <summary>
        /// The stub never reads m_BlockingObjects or m_BlockingMask, so no 2D or 3D object blocks a
        /// hit, unlike Unity, which casts physics rays against them when blocking is set.
        /// </summary>
        [SerializeField] BlockingObjects m_BlockingObjects = BlockingObjects.None;
        [SerializeField] protected LayerMask m_BlockingMask = -1;

        protected GraphicRaycaster()
        {
        }

        public bool ignoreReversedGraphics
        {
            get => m_IgnoreReversedGraphics;
            set => m_IgnoreReversedGraphics = value;
        }

        public BlockingObjects blockingObjects
        {
            get => m_BlockingObjects;
            set => m_BlockingObjects = value;
        }

        public LayerMask blockingMask
        {
            get => m_BlockingMask;
            set => m_BlockingMask = value;
        }

        Canvas canvas => GetComponent<Canvas>();

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.renderOrder : base.renderOrderPriority;

        /// <summary>Screen-space canvases are hit in pixels; a world-space canvas through its camera.</summary>
        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                // A ScreenSpaceCamera canvas also gets null here, unlike Unity, which returns its
                // worldCamera when one is set.
                if (c == null || c.renderMode != RenderMode.WorldSpace)
                    return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null)
                return;
            Camera cam = eventCamera;
            var hits = new List<(Graphic graphic, int order)>();
            int order = 0;
            Collect(transform, cam, eventData.position, hits, ref order);
            hits.Sort((a, b) => b.order.CompareTo(a.order));
            foreach ((Graphic graphic, int _) in hits)
            {
                Transform t = graphic.transform;
                // Only the no-camera case is tested here; Unity also drops world-space graphics
                // that face away from the camera.
                if (m_IgnoreReversedGraphics && Vector3.Dot(t.rotation * Vector3.forward, Vector3.forward) < 0f && cam == null)
                    continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    distance = cam != null ? Vector3.Distance(cam.transform.position, t.position) : 0f,
                    screenPosition = eventData.position,
                    displayIndex = 0,
                    index = resultAppendList.Count,
                    depth = hits.Count - resultAppendList.Count,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder,
                    worldPosition = t.position,
                    worldNormal = -(t.rotation * Vector3.forward)
                });
            }
        }

        /// <summary>The hit graphics in drawing order (a child draws after its parent), leaving nested canvases to their own raycasters.</summary>
        void Collect(Transform t, Camera cam, Vector2 position, List<(Graphic, int)> hits, ref int order)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            if (t != transform && t.GetComponent<Canvas>() is Canvas nested && nested.isActiveAndEnabled)
                return;
            foreach (Graphic g in t.GetComponents<Graphic>())
            {
                order++;
                if (g.isActiveAndEnabled && g.raycastTarget && g.ContainsScreenPoint(position, cam) && g.Raycast(position, cam))
                    hits.Add((g, order));
            }

            foreach (Transform child in t)
                Collect(child, cam, position, hits, ref order);
        }
    }
}
