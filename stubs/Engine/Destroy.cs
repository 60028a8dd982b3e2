// Stands in for Unity's Object.Destroy: immediate here (Unity waits for the end of the frame),
// with OnDisable/OnDestroy found by reflection the way Unity's messages are.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy its GameObject " + t.name);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> tree = new List<GameObject>();
            root.CollectTree(tree);
            // Active states are read before anything is marked, so OnDisable sees what was true.
            List<(MonoBehaviour, bool)> behaviours = new List<(MonoBehaviour, bool)>();
            foreach (GameObject go in tree)
            {
                bool active = go.activeInHierarchy;
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        behaviours.Add((mb, active && mb.enabled));
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                go.destroyed = true;
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                }
                scene.Remove(go);
            }
            root.transform.DetachFromParent();

            Exception first = null;
            foreach ((MonoBehaviour mb, bool wasEnabled) in behaviours)
            {
                // Each call runs before the ?? so a failure does not skip later callbacks.
                Exception e = wasEnabled ? SendMessage(mb, "OnDisable") : null;
                first = first ?? e;
                e = SendMessage(mb, "OnDestroy");
                first = first ?? e;
            }
            // Like Unity, one failing callback does not stop the others; the first failure surfaces.
            if (first != null)
            {
                ExceptionDispatchInfo.Capture(first).Throw();
            }
        }

        private static void DestroyComponent(Component c)
        {
            bool wasEnabled = c is Behaviour b && b.enabled && c.gameObject != null && c.gameObject.activeInHierarchy;
            c.destroyed = true;
            if (c.gameObject != null)
            {
                c.gameObject.components.Remove(c);
            }
            if (c is MonoBehaviour mb)
            {
                Exception first = wasEnabled ? SendMessage(mb, "OnDisable") : null;
                Exception e = SendMessage(mb, "OnDestroy");
                first = first ?? e;
                if (first != null)
                {
                    ExceptionDispatchInfo.Capture(first).Throw();
                }
            }
        }

        // Calls the most-derived parameterless method of that name, public or not; returns its failure.
        private static Exception SendMessage(MonoBehaviour target, string method)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, flags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try
                    {
                        m.Invoke(target, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        return e.InnerException;
                    }
                    return null;
                }
            }
            return null;
        }
    }
}
