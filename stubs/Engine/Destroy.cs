// Stands in for Unity's Object.Destroy: immediate here (Unity waits for the end of the frame),
// with OnDisable/OnDestroy found by reflection the way Unity's messages are. The mod and the host
// only ever destroy GameObjects, so that is the one kind handled.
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
            GameObject root = (GameObject)obj;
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

            foreach ((MonoBehaviour mb, bool wasEnabled) in behaviours)
            {
                if (wasEnabled)
                {
                    SendMessage(mb, "OnDisable");
                }
                SendMessage(mb, "OnDestroy");
            }
        }

        // Calls the most-derived parameterless method of that name, public or not.
        private static void SendMessage(MonoBehaviour target, string method)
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
                        // The callback's own failure shows, not reflection's wrapper.
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }
}
