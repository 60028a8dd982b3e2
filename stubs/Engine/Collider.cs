// Stands in for Unity's Collider and BoxCollider. A box is oriented: it follows its transform's
// rotation, position and scale, and rays are tested in its local space.

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The base shape is a point at the transform; BoxCollider overrides all three.
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            return transform.position;
        }

        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        private Vector3 LocalMin => center - size * 0.5f;
        private Vector3 LocalMax => center + size * 0.5f;

        public override Bounds bounds
        {
            get
            {
                Bounds world = new Bounds(transform.TransformPoint(center), Vector3.zero);
                Vector3 lo = LocalMin;
                Vector3 hi = LocalMax;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = new Vector3((corner & 1) == 0 ? lo.x : hi.x, (corner & 2) == 0 ? lo.y : hi.y, (corner & 4) == 0 ? lo.z : hi.z);
                    world.Encapsulate(transform.TransformPoint(local));
                }
                return world;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 lo = LocalMin;
            Vector3 hi = LocalMax;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, lo.x, hi.x), Mathf.Clamp(local.y, lo.y, hi.y), Mathf.Clamp(local.z, lo.z, hi.z));
            // A point inside is returned as given, not round-tripped through the transform.
            return clamped == local ? position : transform.TransformPoint(clamped);
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Transform t = transform;
            Quaternion toLocal = Quaternion.Inverse(t.rotation);
            Vector3 scale = t.lossyScale;
            Vector3 origin = t.InverseTransformPoint(ray.origin);
            // Same ray parameter in both spaces, so hit distances stay world distances.
            Vector3 direction = Divide(toLocal * ray.direction, scale);
            if (!Slab.Intersect(LocalMin, LocalMax, origin, direction, out float enter, out float _, out int axis))
            {
                return false;
            }
            // Starting inside (or behind the box) reports nothing, as in Unity.
            if (axis < 0 || enter < 0f || enter > maxDistance)
            {
                return false;
            }
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = direction[axis] > 0f ? -1f : 1f;
            hitInfo.point = ray.GetPoint(enter);
            hitInfo.normal = (t.rotation * Divide(localNormal, scale)).normalized;
            hitInfo.distance = enter;
            hitInfo.collider = this;
            return true;
        }

        private static Vector3 Divide(Vector3 v, Vector3 scale)
        {
            return new Vector3(scale.x != 0f ? v.x / scale.x : v.x, scale.y != 0f ? v.y / scale.y : v.y, scale.z != 0f ? v.z / scale.z : v.z);
        }
    }
}
