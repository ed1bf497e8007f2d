// Stand-in for UnityEngine.Collider and its kinds, CharacterController, RaycastHit and Collision
// (Unity is not available here): shapes as data with their world bounds, which the physics queries
// test; nothing is simulated.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public LayerMask excludeLayers { get; set; }

        public LayerMask includeLayers { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape's box in the transform's local space.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world box around the shape.</summary>
        public Bounds bounds => Renderer.WorldBounds(LocalBounds, transform.localToWorldMatrix);

        /// <summary>The shape takes part in queries: enabled, on an active object.</summary>
        internal bool IsQueryable => enabled && Object.IsAlive(this) && gameObject.activeInHierarchy;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return IsQueryable && Physics.HitBounds(this, ray, maxDistance, out hitInfo);
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>The axis of the capsule's length: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool m_MeshSet;

        /// <summary>Until set, the mesh of the object's MeshFilter, which Unity gives a MeshCollider when it is added.</summary>
        public Mesh sharedMesh
        {
            get => m_MeshSet ? m_Mesh : GetComponent<MeshFilter>()?.sharedMesh;
            set
            {
                m_Mesh = value;
                m_MeshSet = true;
            }
        }

        public bool convex { get; set; }

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    /// <summary>Moves only when told to; a downward move stops on the top of the collider below.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public float stepOffset { get; set; } = 0.3f;

        public float skinWidth { get; set; } = 0.08f;

        public float slopeLimit { get; set; } = 45f;

        public bool isGrounded { get; private set; }

        public Vector3 velocity { get; private set; }

        public CollisionFlags collisionFlags { get; private set; }

        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));

        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            Vector3 target = start + motion;
            CollisionFlags flags = CollisionFlags.None;
            if (motion.y <= 0f && enabled)
            {
                // The feet are at the bottom of the box; the ground is the highest top below them within the drop.
                Bounds b = bounds;
                float feet = b.min.y, drop = -motion.y + skinWidth;
                var down = new Ray(new Vector3(b.center.x, feet + stepOffset, b.center.z), Vector3.down);
                float best = float.PositiveInfinity;
                foreach (RaycastHit hit in Physics.RaycastAll(down, stepOffset + drop))
                {
                    if (hit.collider.transform.IsChildOf(transform) || hit.collider.isTrigger)
                        continue;
                    best = Mathf.Min(best, hit.distance);
                }

                if (!float.IsPositiveInfinity(best))
                {
                    target.y = Mathf.Max(target.y, start.y + (stepOffset - best));
                    flags |= CollisionFlags.Below;
                }
            }

            transform.position = target;
            velocity = Time.deltaTime > 0f ? (target - start) / Time.deltaTime : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            collisionFlags = flags;
            return flags;
        }

        /// <summary>Moves at the speed (per second) for this frame, with gravity's fall; true when grounded.</summary>
        public bool SimpleMove(Vector3 speed)
        {
            m_FallSpeed = isGrounded ? 0f : m_FallSpeed + Physics.gravity.y * Time.deltaTime;
            Move(new Vector3(speed.x, m_FallSpeed, speed.z) * Time.deltaTime);
            return isGrounded;
        }

        float m_FallSpeed;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider => m_Collider;

        /// <summary>0 when the hit has no collider.</summary>
        public int colliderInstanceID => m_Collider != null ? m_Collider.GetInstanceID() : 0;

        public int colliderEntityId => colliderInstanceID;

        public Transform transform => m_Collider != null ? m_Collider.transform : null;

        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }
    }

    /// <summary>What OnCollision* messages receive.</summary>
    public class Collision
    {
        public Collider collider { get; internal set; }

        public GameObject gameObject => collider != null ? collider.gameObject : null;

        public Transform transform => collider != null ? collider.transform : null;

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;

        public Vector3 relativeVelocity { get; internal set; }
    }
}

namespace UnityEngine
{
    /// <summary>2D physics is not used by the code beyond recognising the component.</summary>
    public class Collider2D : Behaviour
    {
    }
}
