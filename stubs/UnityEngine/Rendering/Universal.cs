// Stand-in for UnityEngine.Rendering.Universal (URP, not available here): the per-camera URP data
// (render type, camera stack, post-processing and quality settings) as data.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }

    public enum AntialiasingQuality { Low, Medium, High }

    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }

        /// <summary>The overlay cameras a base camera draws over itself; null on an overlay camera.</summary>
        public List<Camera> cameraStack => renderType == CameraRenderType.Base ? m_Stack : null;

        [SerializeField] List<Camera> m_Stack = new List<Camera>();

        public bool renderPostProcessing { get; set; }

        public bool renderShadows { get; set; } = true;

        public AntialiasingMode antialiasing { get; set; }

        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;

        public bool dithering { get; set; }

        public bool stopNaN { get; set; }

        public bool allowXRRendering { get; set; } = true;

        public bool clearDepth { get; set; } = true;

        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        public bool requiresColorTexture { get; set; }

        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        public bool requiresDepthTexture { get; set; }

        public LayerMask volumeLayerMask { get; set; } = 1;

        public Transform volumeTrigger { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
