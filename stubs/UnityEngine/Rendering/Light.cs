// Stand-in for UnityEngine.Light, ReflectionProbe, RenderSettings and DynamicGI (Unity is not
// available here): lighting settings as data; nothing is lit or baked.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public float innerSpotAngle { get; set; } = 21.8f;

        public bool useColorTemperature { get; set; }

        public float colorTemperature { get; set; } = 6570f;

        public LightShadows shadows { get; set; }
    }

    public class ReflectionProbe : Behaviour
    {
        public bool boxProjection { get; set; }

        public int cullingMask { get; set; } = -1;

        public bool hdr { get; set; } = true;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;

        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;

        public int resolution { get; set; } = 128;

        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);

        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Nothing is rendered here; the id counts the requests.</summary>
        public int RenderProbe() => RenderProbe(null);

        /// <summary>
        /// The texture argument is ignored and left unchanged, whereas Unity renders the probe into
        /// it; the returned id counts the calls on this probe, starting from 1.
        /// </summary>
        public int RenderProbe(RenderTexture targetTexture) => ++m_Renders;

        int m_Renders;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static float ambientIntensity { get; set; } = 1f;

        public static Material skybox { get; set; }
    }

    public static class DynamicGI
    {
        /// <summary>Nothing is baked here.</summary>
        public static void UpdateEnvironment()
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum ReflectionProbeMode { Baked, Realtime, Custom }

    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
}
