// Stands in for Unity's Physics raycasts: the nearest hit over every live, enabled collider.
namespace UnityEngine
{
    public static class Physics
    {
        // Every layer except Ignore Raycast (2).
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            if (ray.direction == Vector3.zero)
            {
                return false;
            }
            bool found = false;
            foreach (GameObject go in Object.scene)
            {
                if (go.destroyed || go.InPrefab || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                foreach (Component c in go.components)
                {
                    // UseGlobal follows Unity's default setting, which is to hit triggers.
                    if (!(c is Collider collider) || !collider.enabled || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Only a collider type that overrides Raycast can ever be hit here, since the
                    // base Collider returns false, whereas in Unity every enabled collider shape,
                    // such as spheres, capsules and meshes, can take the hit.
                    if (collider.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                    {
                        hitInfo = hit;
                        found = true;
                    }
                }
            }
            return found;
        }
    }
}
