// Stand-in for UnityEngine.UI's graphics (Unity is not available here): Graphic, MaskableGraphic,
// Image, RawImage, Text, Mask, RectMask2D, VertexHelper and UIVertex. They keep their state (colour,
// sprite, texture, raycast target) and are hit-tested by the GraphicRaycaster; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255)
        };
    }
}

namespace UnityEngine.UI
{
    /// <summary>The vertices and triangles a graphic would draw.</summary>
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper()
        {
        }

        /// <summary>
        /// The mesh is ignored in this stub; Unity's constructor starts from that mesh's vertices
        /// and indices.
        /// </summary>
        public VertexHelper(Mesh m)
        {
        }

        public int currentVertCount => m_Verts.Count;

        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Verts.Clear();
            m_Indices.Clear();
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];

        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;

        public void AddVert(UIVertex v) => m_Verts.Add(v);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            m_Verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            foreach (UIVertex v in verts)
                AddVert(v);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            int start = currentVertCount;
            m_Verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++)
                m_Indices.Add(start + i);
        }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices)
                stream.Add(m_Verts[i]);
        }

        /// <summary>
        /// Empty in this stub; Unity writes the collected vertices and triangles into the mesh.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
        }

        public void Dispose() => Clear();
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Vector4 m_RaycastPadding;

        /// <summary>
        /// Nothing here assigns these, so defaultGraphicMaterial and the base mainTexture are null
        /// in this stub, where Unity gives its default UI material and its white texture.
        /// </summary>
        protected static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture;

        public static Material defaultGraphicMaterial => s_DefaultUI;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value)
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public Vector4 raycastPadding
        {
            get => m_RaycastPadding;
            set => m_RaycastPadding = value;
        }

        /// <summary>
        /// Always -1 in this stub; Unity reports the canvas renderer's absolute depth.
        /// </summary>
        public int depth => -1;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                foreach (Canvas c in GetComponentsInParent<Canvas>())
                {
                    if (c.isActiveAndEnabled)
                        return c;
                }

                return null;
            }
        }

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Material materialForRendering => material;

        public virtual Texture mainTexture => s_WhiteTexture;

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// The dirty marks do nothing in this stub, where Unity queues the graphic for a layout or
        /// graphic rebuild and calls the registered callbacks.
        /// </summary>
        public virtual void SetLayoutDirty()
        {
        }

        public virtual void SetVerticesDirty()
        {
        }

        public virtual void SetMaterialDirty()
        {
        }

        public virtual void SetRaycastDirty()
        {
        }

        /// <summary>
        /// The built vertices are thrown away here; Unity sets the resulting mesh on the canvas
        /// renderer.
        /// </summary>
        protected virtual void UpdateGeometry()
        {
            using (var vh = new VertexHelper())
                OnPopulateMesh(vh);
        }

        protected virtual void UpdateMaterial()
        {
        }

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender)
                UpdateGeometry();
        }

        public virtual void LayoutComplete()
        {
        }

        public virtual void GraphicUpdateComplete()
        {
        }

        public virtual void OnCullingChanged()
        {
        }

        public virtual void SetNativeSize()
        {
        }

        /// <summary>Whether a screen point falls on this graphic: inside its padded rect and passing the filters up the hierarchy.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is ICanvasRaycastFilter filter && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    {
                        if (c is CanvasGroup g)
                        {
                            if (!g.blocksRaycasts)
                                return false;
                            if (g.ignoreParentGroups)
                                return true;
                            continue;
                        }

                        if (!filter.IsRaycastLocationValid(sp, eventCamera))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Whether the point is inside the rect less the raycast padding (used by the raycaster).</summary>
        internal bool ContainsScreenPoint(Vector2 sp, Camera eventCamera)
        {
            RectTransform rt = rectTransform;
            if (rt == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, sp, eventCamera, out Vector2 local))
                return false;
            Rect r = rt.rect;
            return local.x >= r.xMin + m_RaycastPadding.x && local.y >= r.yMin + m_RaycastPadding.y &&
                   local.x <= r.xMax - m_RaycastPadding.z && local.y <= r.yMax - m_RaycastPadding.w;
        }

        /// <summary>
        /// Points and rects come back unadjusted here, where Unity snaps them to pixels on a
        /// pixel-perfect canvas.
        /// </summary>
        public Vector2 PixelAdjustPoint(Vector2 point) => point;

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        /// <summary>
        /// duration and ignoreTimeScale are ignored: the colour is set at once, where Unity fades
        /// to it over the duration; CrossFadeAlpha below does the same with alpha.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            CanvasRenderer r = canvasRenderer;
            Color c = r.GetColor();
            if (useRGB)
                c = new Color(targetColor.r, targetColor.g, targetColor.b, c.a);
            if (useAlpha)
                c.a = targetColor.a;
            r.SetColor(c);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        /// <summary>
        /// The callback registrations are ignored in this stub, unlike Unity, which calls them when
        /// the graphic is marked dirty.
        /// </summary>
        public void RegisterDirtyLayoutCallback(UnityAction action)
        {
        }

        public void UnregisterDirtyLayoutCallback(UnityAction action)
        {
        }

        public void RegisterDirtyVerticesCallback(UnityAction action)
        {
        }

        public void UnregisterDirtyVerticesCallback(UnityAction action)
        {
        }

        public void RegisterDirtyMaterialCallback(UnityAction action)
        {
        }

        public void UnregisterDirtyMaterialCallback(UnityAction action)
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [Serializable]
        public class CullStateChangedEvent : UnityEvent<bool>
        {
        }

        [SerializeField] bool m_Maskable = true;
        [SerializeField] CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        public bool maskable
        {
            get => m_Maskable;
            set => m_Maskable = value;
        }

        public bool isMaskingGraphic { get; set; }

        public CullStateChangedEvent onCullStateChanged
        {
            get => m_OnCullStateChanged;
            set => m_OnCullStateChanged = value;
        }

        /// <summary>
        /// Returns the material unchanged in this stub; Unity swaps in a stencil material when the
        /// graphic is masked.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;

        public virtual void Cull(Rect clipRect, bool validRect)
        {
        }

        public virtual void SetClipRect(Rect clipRect, bool validRect)
        {
        }

        public virtual void RecalculateClipping()
        {
        }

        public virtual void RecalculateMasking()
        {
        }
    }

    public class Image : MaskableGraphic, ICanvasRaycastFilter, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public enum OriginHorizontal { Left, Right }

        public enum OriginVertical { Bottom, Top }

        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }

        public enum Origin180 { Bottom, Left, Top, Right }

        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] bool m_UseSpriteMesh;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        protected Image()
        {
        }

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value)
                    return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
            set => m_OverrideSprite = value;
        }

        public Type type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set => m_PreserveAspect = value;
        }

        public bool fillCenter
        {
            get => m_FillCenter;
            set => m_FillCenter = value;
        }

        public FillMethod fillMethod
        {
            get => m_FillMethod;
            set => m_FillMethod = value;
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public bool fillClockwise
        {
            get => m_FillClockwise;
            set => m_FillClockwise = value;
        }

        public int fillOrigin
        {
            get => m_FillOrigin;
            set => m_FillOrigin = value;
        }

        public bool useSpriteMesh
        {
            get => m_UseSpriteMesh;
            set => m_UseSpriteMesh = value;
        }

        public float pixelsPerUnitMultiplier
        {
            get => m_PixelsPerUnitMultiplier;
            set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value);
        }

        public float alphaHitTestMinimumThreshold { get; set; }

        /// <summary>
        /// hasBorder and pixelsPerUnit are fixed here; Unity takes them from the sprite's border
        /// and from its pixels per unit against the canvas reference.
        /// </summary>
        public bool hasBorder => false;

        public float pixelsPerUnit => 1f;

        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : base.mainTexture;

        public override void SetNativeSize()
        {
            Sprite s = overrideSprite;
            if (s == null || rectTransform == null)
                return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(s.rect.width, s.rect.height) / pixelsPerUnit;
        }

        /// <summary>
        /// Always true in this stub, where Unity rejects points whose sprite alpha is below
        /// alphaHitTestMinimumThreshold.
        /// </summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => 0f;
        public virtual float preferredWidth => overrideSprite != null ? overrideSprite.rect.width : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => overrideSprite != null ? overrideSprite.rect.height : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        protected RawImage()
        {
        }

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value)
                    return;
                m_Texture = value;
                SetAllDirty();
            }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set => m_UVRect = value;
        }

        public override Texture mainTexture => m_Texture != null ? m_Texture : base.mainTexture;

        public override void SetNativeSize()
        {
            if (m_Texture == null || rectTransform == null)
                return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(m_Texture.width * m_UVRect.width, m_Texture.height * m_UVRect.height);
        }
    }

    /// <summary>The legacy UI text: its string and settings; sizes are estimated from the font size.</summary>
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] Font m_Font;
        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_FontSize = 14;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] bool m_RichText = true;
        [SerializeField] bool m_BestFit;
        [SerializeField] float m_LineSpacing = 1f;

        protected Text()
        {
        }

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value)
                    return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public Font font
        {
            get => m_Font;
            set => m_Font = value;
        }

        public int fontSize
        {
            get => m_FontSize;
            set => m_FontSize = value;
        }

        public TextAnchor alignment
        {
            get => m_Alignment;
            set => m_Alignment = value;
        }

        public bool supportRichText
        {
            get => m_RichText;
            set => m_RichText = value;
        }

        public bool resizeTextForBestFit
        {
            get => m_BestFit;
            set => m_BestFit = value;
        }

        public float lineSpacing
        {
            get => m_LineSpacing;
            set => m_LineSpacing = value;
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => 0f;
        public virtual float preferredWidth => TextMeasure.Width(m_Text, m_FontSize);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => TextMeasure.Height(m_Text, m_FontSize, m_LineSpacing);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        internal override string DeviceText => isActiveAndEnabled ? TextMeasure.Quote(m_Text) : null;
    }

    /// <summary>Text sizes without a font renderer: an average glyph is half the font size wide, a line 1.2 of it high.</summary>
    internal static class TextMeasure
    {
        static string[] Lines(string text) => (text ?? "").Replace("\r", "").Split('\n');

        internal static float Width(string text, float fontSize)
        {
            float widest = 0f;
            foreach (string line in Lines(text))
                widest = Mathf.Max(widest, line.Length * fontSize * 0.5f);
            return widest;
        }

        internal static float Height(string text, float fontSize, float lineSpacing = 1f) =>
            string.IsNullOrEmpty(text) ? 0f : Lines(text).Length * fontSize * 1.2f * lineSpacing;

        internal static string Quote(string text) => "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }

    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        [SerializeField] bool m_ShowMaskGraphic = true;

        protected Mask()
        {
        }

        public RectTransform rectTransform => transform as RectTransform;

        public bool showMaskGraphic
        {
            get => m_ShowMaskGraphic;
            set => m_ShowMaskGraphic = value;
        }

        public Graphic graphic => GetComponent<Graphic>();

        public virtual bool MaskEnabled() => IsActive() && graphic != null;

        /// <summary>Only points inside the mask's rect reach what it masks.</summary>
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        [SerializeField] Vector4 m_Padding;
        [SerializeField] Vector2Int m_Softness;

        protected RectMask2D()
        {
        }

        public RectTransform rectTransform => transform as RectTransform;

        public Vector4 padding
        {
            get => m_Padding;
            set => m_Padding = value;
        }

        public Vector2Int softness
        {
            get => m_Softness;
            set => m_Softness = value;
        }

        public Rect canvasRect => rectTransform.rect;

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);

        /// <summary>
        /// Empty in this stub; Unity clips the graphics below to the mask's rect.
        /// </summary>
        public void PerformClipping()
        {
        }
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);

        Transform transform { get; }

        void LayoutComplete();

        void GraphicUpdateComplete();

        bool IsDestroyed();
    }
}
