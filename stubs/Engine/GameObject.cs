// Stands in for Unity's GameObject: components, active state, tag/layer, and the host's
// isPrefab flag that hides prefab assets from scene lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform ownTransform;
        private bool active = true;

        // Host API: marks a prefab asset; it and its children are never found by Find*, tags or Physics.
        public bool isPrefab;

        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = new Transform();
            Attach(ownTransform);
            scene.Add(this);
        }

        public Transform transform
        {
            get { return ownTransform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = ownTransform.parent;
                return active && (ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy);
            }
        }

        internal bool InPrefab
        {
            get
            {
                Transform parent = ownTransform.parent;
                return isPrefab || (!ReferenceEquals(parent, null) && parent.gameObject.InPrefab);
            }
        }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the components
        /// when the object's state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        /// <summary>
        /// No Awake or OnEnable is sent here, unlike Unity, which runs them as the component is
        /// added to an active object.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        // Like Unity, the plain overloads skip inactive GameObjects.
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            GetComponentsInChildren(false, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.components)
            {
                if (c is T match)
                {
                    results.Add(match);
                }
            }
            foreach (Transform child in go.transform)
            {
                Collect(child.gameObject, includeInactive, results);
            }
        }

        /// <summary>
        /// Every parent is searched whatever its active state, unlike Unity, which by default skips
        /// inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        /// <summary>
        /// A tag that is not defined gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject go in scene)
            {
                if (!go.destroyed && !go.InPrefab && go.activeInHierarchy && go.tag == tag)
                {
                    found.Add(go);
                }
            }
            return found.ToArray();
        }

        // Depth first, the object itself first; Destroy uses it to reach every descendant.
        internal void CollectTree(List<GameObject> tree)
        {
            tree.Add(this);
            foreach (Transform child in ownTransform)
            {
                child.gameObject.CollectTree(tree);
            }
        }
    }
}
