// Stand-in for UnityEngine.Rigidbody, Rigidbody2D and the joints (Unity is not available here): body
// and joint settings as data; nothing is simulated, so bodies move only when code moves them.
using System;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public float mass { get; set; } = 1f;

        public float linearDamping { get; set; }

        public float angularDamping { get; set; } = 0.05f;

        public Vector3 linearVelocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }
    }

    /// <summary>
    /// Unlike Unity's Rigidbody2D, this class is empty: it has none of the 2D body's members and
    /// can only be added, found or removed as a component.
    /// </summary>
    public class Rigidbody2D : Component
    {
    }

    [Serializable]
    public struct JointLimits
    {
        public float min { get; set; }

        public float max { get; set; }
    }

    [Serializable]
    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    [Serializable]
    public struct SoftJointLimit
    {
        public float limit { get; set; }

        public float bounciness { get; set; }

        public float contactDistance { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }

        public Vector3 axis { get; set; } = Vector3.right;

        public Vector3 anchor { get; set; }

        public Vector3 connectedAnchor { get; set; }

        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }

    public class HingeJoint : Joint
    {
        public bool useLimits { get; set; }

        public JointLimits limits { get; set; }

        public bool useSpring { get; set; }

        public JointSpring spring { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

        public SoftJointLimit linearLimit { get; set; }
    }
}
