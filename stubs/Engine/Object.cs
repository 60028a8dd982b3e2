// Stands in for Unity's Object: identity, the null rule for destroyed objects, and the scene
// lookups. Instantiate and Destroy live in Instantiate.cs and Destroy.cs.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public partial class Object
    {
        // Every GameObject created and not yet destroyed, in creation order; Find* and Physics scan it.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        private static int nextInstanceId;

        private int instanceId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            instanceId = ++nextInstanceId;
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        // Host API: forgets every live object without callbacks, so the next peer starts empty.
        public static void ClearScene()
        {
            scene.Clear();
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in scene.ToArray())
            {
                if (go.destroyed || go.InPrefab || !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T asT)
                {
                    found.Add(asT);
                }
                foreach (Component c in go.components)
                {
                    // Unity skips disabled behaviours in these lookups.
                    if (c is T match && !(c is Behaviour b && !b.enabled))
                    {
                        found.Add(match);
                    }
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindObjectOfType<T>();
        }

        // MemberwiseClone is protected on System.Object; the copy gets its own identity.
        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.destroyed = false;
            return copy;
        }
    }
}
