// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and UnityEngine.UI.CanvasScaler (Unity is
// not available here): a root screen-space canvas spans the screen, one canvas unit a pixel over the
// scale factor, so screen points are world points (one turned World Space gets back the place and turn it
// had before); nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] Camera m_Camera;
        [SerializeField] float m_PlaneDistance = 100f;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] int m_SortingOrder;
        [SerializeField] float m_ScaleFactor = 1f;

        // Where the transform stood before its first screen fit, given back when the canvas turns World Space.
        Vector3 m_UnfitPosition;
        Quaternion m_UnfitRotation;
        bool m_Fitted;

        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;

        static readonly System.Collections.Generic.List<Canvas> s_Enabled = new System.Collections.Generic.List<Canvas>();
        static bool s_Scheduled;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set
            {
                m_RenderMode = value;
                if (value == RenderMode.WorldSpace && m_Fitted)
                {
                    m_Fitted = false;
                    transform.localPosition = m_UnfitPosition;
                    transform.localRotation = m_UnfitRotation;
                }

                FitScreen();
            }
        }

        public Camera worldCamera
        {
            get => m_Camera;
            set => m_Camera = value;
        }

        public float planeDistance
        {
            get => m_PlaneDistance;
            set => m_PlaneDistance = value;
        }

        public bool overrideSorting
        {
            get => m_OverrideSorting;
            set => m_OverrideSorting = value;
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int targetDisplay { get; set; }

        public bool pixelPerfect { get; set; }

        public float referencePixelsPerUnit { get; set; } = 100f;

        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public bool vertexColorAlwaysGammaSpace { get; set; }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set
            {
                m_ScaleFactor = value > 0f ? value : 1f;
                FitScreen();
            }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled)
                        return false;
                }

                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled)
                        root = c;
                }

                return root;
            }
        }

        /// <summary>
        /// renderOrder is always 0 in this stub, whereas Unity reports the order in which the
        /// canvas is emitted to the scene.
        /// </summary>
        public int renderOrder => 0;

        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        /// <summary>A root screen-space canvas covers the screen: size screen/scaleFactor, scaled by scaleFactor, its corner at 0,0.</summary>
        internal void FitScreen()
        {
            if (!(transform is RectTransform rt) || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas)
                return;
            var screen = new Vector2(Screen.width, Screen.height);
            if (rt.sizeDelta == screen / m_ScaleFactor && rt.localScale.x == m_ScaleFactor && rt.anchoredPosition == screen / 2f)
                return;
            if (!m_Fitted)
            {
                m_Fitted = true;
                m_UnfitPosition = rt.localPosition;
                m_UnfitRotation = rt.localRotation;
            }

            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
            rt.sizeDelta = screen / m_ScaleFactor;
            rt.localRotation = Quaternion.identity;
            rt.anchoredPosition = screen / 2f;
        }

        internal override void OnBecameEnabled()
        {
            base.OnBecameEnabled();
            s_Enabled.Add(this);
            FitScreen();
            if (!s_Scheduled)
            {
                s_Scheduled = true;
                Host.Player.Later(0f, RenderFrame);
            }
        }

        internal override void OnBecameDisabled()
        {
            s_Enabled.Remove(this);
            base.OnBecameDisabled();
        }

        /// <summary>Once a frame, as before rendering: root canvases follow the screen's size, then the layout hook (willRenderCanvases).</summary>
        static void RenderFrame()
        {
            foreach (Canvas c in s_Enabled.ToArray())
            {
                if (c != null)
                    c.FitScreen();
            }

            ForceUpdateCanvases();
            Host.Player.Later(0f, RenderFrame);
        }

        public static void ForceUpdateCanvases()
        {
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }

        /// <summary>
        /// Gives null in this stub; Unity returns its built-in default canvas material.
        /// </summary>
        public static Material GetDefaultCanvasMaterial() => null;

        /// <summary>
        /// Likewise null here, where Unity returns its ETC1 canvas material.
        /// </summary>
        public static Material GetETC1SupportedCanvasMaterial() => null;
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                Changed();
            }
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set
            {
                if (m_BlocksRaycasts == value)
                    return;
                m_BlocksRaycasts = value;
                Changed();
            }
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set
            {
                m_IgnoreParentGroups = value;
                Changed();
            }
        }

        /// <summary>Tells the UI behaviours below that a group changed, as Unity's OnCanvasGroupChanged.</summary>
        void Changed()
        {
            if (gameObject == null || !gameObject.activeInHierarchy)
                return;
            foreach (UIBehaviour b in GetComponentsInChildren<UIBehaviour>())
                Messages.Send(b, "OnCanvasGroupChanged");
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => m_BlocksRaycasts;

        /// <summary>Whether the groups from this object up allow interaction (or raycasts).</summary>
        internal static bool Allows(GameObject go, bool raycasts)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                bool ignoreParents = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled)
                        continue;
                    if (!(raycasts ? g.m_BlocksRaycasts : g.m_Interactable))
                        return false;
                    ignoreParents |= g.m_IgnoreParentGroups;
                }

                if (ignoreParents)
                    return true;
            }

            return true;
        }

        /// <summary>The product of the enabled groups' alphas from this object up.</summary>
        internal static float Alpha(GameObject go)
        {
            float alpha = 1f;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                bool ignoreParents = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled)
                        continue;
                    alpha *= g.m_Alpha;
                    ignoreParents |= g.m_IgnoreParentGroups;
                }

                if (ignoreParents)
                    break;
            }

            return alpha;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        float m_Alpha = 1f;

        public bool cull { get; set; }

        public bool cullTransparentMesh { get; set; }

        public bool hasPopInstruction { get; set; }

        public int materialCount { get; set; }

        /// <summary>
        /// absoluteDepth is always 0 and hasMoved always false in this stub, where Unity reports
        /// the renderer's real depth and whether it moved.
        /// </summary>
        public int absoluteDepth => 0;

        public bool hasMoved => false;

        public Color GetColor() => m_Color;

        public void SetColor(Color color) => m_Color = color;

        public float GetAlpha() => m_Alpha;

        public void SetAlpha(float alpha) => m_Alpha = alpha;

        public float GetInheritedAlpha() => m_Alpha * CanvasGroup.Alpha(gameObject);

        /// <summary>
        /// SetMaterial, SetTexture, SetMesh, Clear and the rect clipping calls do nothing in this
        /// stub, while Unity hands them to the renderer; materialCount is only stored.
        /// </summary>
        public void SetMaterial(Material material, int index)
        {
        }

        public void SetTexture(Texture texture)
        {
        }

        public void SetMesh(Mesh mesh)
        {
        }

        public void Clear()
        {
        }

        public void EnableRectClipping(Rect rect)
        {
        }

        public void DisableRectClipping()
        {
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sets the canvas's scale factor from the screen size as its mode says.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode;
        [SerializeField] float m_MatchWidthOrHeight;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;

        public ScaleMode uiScaleMode
        {
            get => m_UiScaleMode;
            set => m_UiScaleMode = value;
        }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set => m_ScaleFactor = Mathf.Max(0.01f, value);
        }

        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set => m_ReferenceResolution = value;
        }

        public ScreenMatchMode screenMatchMode
        {
            get => m_ScreenMatchMode;
            set => m_ScreenMatchMode = value;
        }

        public float matchWidthOrHeight
        {
            get => m_MatchWidthOrHeight;
            set => m_MatchWidthOrHeight = value;
        }

        public float referencePixelsPerUnit
        {
            get => m_ReferencePixelsPerUnit;
            set => m_ReferencePixelsPerUnit = value;
        }

        public float dynamicPixelsPerUnit { get; set; } = 1f;

        public Unit physicalUnit { get; set; } = Unit.Points;

        public float fallbackScreenDPI { get; set; } = 96f;

        public float defaultSpriteDPI { get; set; } = 96f;

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // A World Space canvas is left untouched here, whereas Unity's scaler still sets its
            // dynamic pixels per unit for it.
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace)
                return;
            // ConstantPhysicalSize falls through to the plain scaleFactor in this stub; Unity
            // derives that mode's scale from the screen DPI, physicalUnit and the fallback and
            // sprite DPI.
            float scale = m_ScaleFactor;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && m_ReferenceResolution.x > 0f && m_ReferenceResolution.y > 0f)
            {
                float w = Screen.width / m_ReferenceResolution.x, h = Screen.height / m_ReferenceResolution.y;
                scale = m_ScreenMatchMode switch
                {
                    ScreenMatchMode.Expand => Mathf.Min(w, h),
                    ScreenMatchMode.Shrink => Mathf.Max(w, h),
                    _ => Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), m_MatchWidthOrHeight))
                };
            }

            if (!Mathf.Approximately(canvas.scaleFactor, scale))
                canvas.scaleFactor = scale;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }
}
