// Stand-in for the Unity engine (UnityEngine.PhysicsModule): collider and rigidbody data only
// (no simulation); collider bounds follow the transform.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Bounds WorldBounds() => transform.WorldBounds(LocalBounds);
        public Bounds bounds => transform != null ? WorldBounds() : default;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                float half = System.Math.Max(height * 0.5f, radius);
                var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = half * 2f;
                return new Bounds(center, size);
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (r * 2f));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
    }
}
