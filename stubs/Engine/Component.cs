// Stands in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject: a component
// forwards its lookups to the GameObject it is attached to.
namespace UnityEngine
{
    public class Component : Object
    {
        // Set when the GameObject attaches it (AddComponent, or a copy made by Instantiate).
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject?.transform; }
        }

        // By reference, so a destroyed component still reports its name (e.g. in OnDestroy).
        public override string name
        {
            get { return !ReferenceEquals(gameObject, null) ? gameObject.name : base.name; }
            set
            {
                if (!ReferenceEquals(gameObject, null))
                {
                    gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get { return gameObject.tag; }
            set { gameObject.tag = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }
}
