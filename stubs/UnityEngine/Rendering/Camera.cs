// Stand-in for UnityEngine.Camera (Unity is not available here): the camera's settings as data and
// real projection math between world, viewport and screen points; rendering only clears the target
// texture to the background colour.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> s_Enabled = new List<Camera>();

        Matrix4x4? m_Projection;
        Matrix4x4? m_WorldToCamera;
        float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public RenderTexture targetTexture { get; set; }

        public int targetDisplay { get; set; }

        /// <summary>The normalized viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => s_Enabled.FirstOrDefault(c => IsAlive(c) && c.CompareTag("MainCamera"));

        public static Camera[] allCameras => s_Enabled.Where(IsAlive).ToArray();

        internal override void OnBecameEnabled()
        {
            base.OnBecameEnabled();
            s_Enabled.Add(this);
        }

        internal override void OnBecameDisabled()
        {
            s_Enabled.Remove(this);
            base.OnBecameDisabled();
        }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth => (int)pixelRect.width;

        public int pixelHeight => (int)pixelRect.height;

        public float aspect
        {
            get
            {
                if (m_Aspect.HasValue)
                    return m_Aspect.Value;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue)
                    return m_Projection.Value;
                if (!orthographic)
                    return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        public void ResetProjectionMatrix() => m_Projection = null;

        /// <summary>World to view space: the camera at the origin looking down -Z (OpenGL convention).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }

        public void ResetWorldToCameraMatrix() => m_WorldToCamera = null;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        #region projection

        /// <summary>x, y in 0..1 across the camera's rect, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Mathf.Approximately(clip.w, 0f) ? 1f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        /// <summary>The world point at the viewport point, z units in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Vector3 a = Unproject(inv, nx, ny, -1f), b = Unproject(inv, nx, ny, 1f);
            float t = Mathf.Approximately(b.z, a.z) ? 0f : (-position.z - a.z) / (b.z - a.z);
            Vector3 view = a + (b - a) * t;
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }

        static Vector3 Unproject(Matrix4x4 inverseProjection, float x, float y, float z)
        {
            Vector4 v = inverseProjection * new Vector4(x, y, z, 1f);
            return new Vector3(v.x, v.y, v.z) / (Mathf.Approximately(v.w, 0f) ? 1f : v.w);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width == 0f ? 0f : (position.x - p.x) / p.width, p.height == 0f ? 0f : (position.y - p.y) / p.height, position.z);
        }

        /// <summary>The ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, farClipPlane));
            return new Ray(near, far - near);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        #endregion

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            targetDisplay = other.targetDisplay;
            rect = other.rect;
            m_Projection = other.m_Projection;
            m_WorldToCamera = other.m_WorldToCamera;
            m_Aspect = other.m_Aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>Nothing is drawn: the target texture is cleared to the background colour, as for an empty scene.</summary>
        public void Render()
        {
            // With Skybox flags the target is filled with the background colour here, while Unity
            // draws the skybox into it.
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                targetTexture.Clear(backgroundColor);
        }

        /// <summary>The enabled cameras in depth order, as the render pipeline takes them each frame.</summary>
        internal static Camera[] RenderOrder() =>
            s_Enabled.Where(c => IsAlive(c) && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
    }
}
