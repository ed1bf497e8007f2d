// Stand-in for Cinemachine 2 (namespace Cinemachine): virtual cameras hold a lens and a priority; the brain,
// on the Camera's object, copies the live virtual camera (the enabled one with the highest priority, the
// latest enabled on a tie) onto that Camera every LateUpdate. Blends cut at once: nothing is drawn here.
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    /// <summary>The lens a virtual camera gives the real camera.</summary>
    public struct LensSettings
    {
        public static LensSettings Default => new LensSettings(40f, 10f, 0.1f, 5000f);

        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public bool Orthographic;

        public LensSettings(float verticalFOV, float orthographicSize, float nearClip, float farClip)
        {
            FieldOfView = verticalFOV;
            OrthographicSize = orthographicSize;
            NearClipPlane = nearClip;
            FarClipPlane = farClip;
            Orthographic = false;
        }
    }

    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public LensSettings m_Lens = LensSettings.Default;
        public int m_Priority = 10;

        public int Priority
        {
            get => m_Priority;
            set => m_Priority = value;
        }

        internal static readonly List<CinemachineVirtualCamera> Active = new List<CinemachineVirtualCamera>();

        protected virtual void OnEnable()
        {
            Active.Remove(this);
            Active.Add(this);
        }

        protected virtual void OnDisable()
        {
            Active.Remove(this);
        }
    }

    /// <summary>Blend definitions between virtual cameras (kept, not played: changes cut at once).</summary>
    public class CinemachineBlenderSettings : ScriptableObject
    {
    }

    [RequireComponent(typeof(Camera))]
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlenderSettings m_CustomBlends;

        /// <summary>The virtual camera the Camera follows, or null when none is enabled.</summary>
        public CinemachineVirtualCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineVirtualCamera live = null;
                // Later entries were enabled later, so on equal priority the latest wins.
                foreach (CinemachineVirtualCamera vcam in CinemachineVirtualCamera.Active)
                    if (vcam != null && vcam.isActiveAndEnabled && (live == null || vcam.Priority >= live.Priority))
                        live = vcam;
                return live;
            }
        }

        protected virtual void LateUpdate()
        {
            CinemachineVirtualCamera live = ActiveVirtualCamera;
            Camera output = GetComponent<Camera>();
            if (live == null || output == null) return;

            output.transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            output.fieldOfView = live.m_Lens.FieldOfView;
            output.orthographicSize = live.m_Lens.OrthographicSize;
            output.nearClipPlane = live.m_Lens.NearClipPlane;
            output.farClipPlane = live.m_Lens.FarClipPlane;
            output.orthographic = live.m_Lens.Orthographic;
        }
    }
}
