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

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }
}
