// Stand-in for the engine's physics components (UnityEngine): Collider, BoxCollider, MeshCollider,
// Rigidbody and Collision. Nothing is simulated: they keep their settings, and trigger and
// collision callbacks never fire (src polls overlaps through Collider.bounds).

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        [SerializeField] internal bool m_IsTrigger;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World axis-aligned box of the collider's local shape through the transform.</summary>
        public Bounds bounds => BoundsMath.World(transform, LocalBounds());

        // A plain collider has no shape: a point at its pivot.
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        [SerializeField] internal Vector3 m_Center = Vector3.zero;
        [SerializeField] internal Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override Bounds LocalBounds() => new Bounds(m_Center, m_Size);
    }

    public class MeshCollider : Collider
    {
        [SerializeField] internal Mesh m_Mesh;
        [SerializeField] internal bool m_Convex;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public bool convex
        {
            get => m_Convex;
            set => m_Convex = value;
        }

        internal override Bounds LocalBounds() => m_Mesh != null ? m_Mesh.bounds : base.LocalBounds();
    }

    public class Rigidbody : Component
    {
        [SerializeField] internal float m_Mass = 1f;
        [SerializeField] internal bool m_IsKinematic;
        [SerializeField] internal bool m_UseGravity = true;
        [SerializeField] internal bool m_DetectCollisions = true;
        private Vector3 _velocity;
        private Vector3 _angularVelocity;

        public float mass { get => m_Mass; set => m_Mass = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool detectCollisions { get => m_DetectCollisions; set => m_DetectCollisions = value; }
        public Vector3 linearVelocity { get => _velocity; set => _velocity = value; }
        public Vector3 angularVelocity { get => _angularVelocity; set => _angularVelocity = value; }
    }

    /// <summary>What a collision callback would receive; never raised here (nothing is simulated).</summary>
    public class Collision
    {
        public Collision(Collider collider)
        {
            this.collider = collider;
        }

        public Collider collider { get; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    // World axis-aligned bounds of a local box: its 8 corners through the transform.
    internal static class BoundsMath
    {
        internal static Bounds World(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 first = t.TransformPoint(c - e);
            var world = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) != 0 ? c.x + e.x : c.x - e.x,
                    (i & 2) != 0 ? c.y + e.y : c.y - e.y,
                    (i & 4) != 0 ? c.z + e.z : c.z - e.z);
                world.Encapsulate(t.TransformPoint(corner));
            }
            return world;
        }
    }
}
