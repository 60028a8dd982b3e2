// Stands in for Unity's Object.Instantiate: copies a GameObject hierarchy and points references
// inside the copy at the copied objects, as Unity does. The mod only ever copies GameObjects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // No Awake or OnEnable runs on the copied components here, unlike Unity, which sends
            // them as the copy is made.
            Transform root = CloneOf(original);
            root.SetParent(parent, false);
            root.position = position;
            root.rotation = rotation;
            return (T)(Object)root.gameObject;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            Transform source = ((GameObject)(Object)original).transform;
            Transform root = CloneOf(original);
            if (instantiateInWorldSpace)
            {
                // The copy starts at the original's world pose, then keeps it under the parent.
                root.localPosition = source.position;
                root.localRotation = source.rotation;
                root.localScale = source.lossyScale;
                root.SetParent(parent, true);
            }
            else
            {
                root.SetParent(parent, false);
            }
            return (T)(Object)root.gameObject;
        }

        // Returns the root of the copied hierarchy.
        private static Transform CloneOf(Object original)
        {
            // Only a GameObject can be copied here; a Component argument fails this cast, whereas
            // Unity copies its whole GameObject and returns the matching component.
            GameObject source = (GameObject)original;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> copies = new List<Component>();
            GameObject copy = CopyTree(source, map, copies);
            copy.name = source.name + "(Clone)";
            foreach (Component c in copies)
            {
                RemapFields(c, map);
            }
            return copy.transform;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<Component> copies)
        {
            GameObject copy = new GameObject(source.name);
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.SetActive(source.activeSelf);
            Transform from = source.transform;
            copy.transform.localPosition = from.localPosition;
            copy.transform.localRotation = from.localRotation;
            copy.transform.localScale = from.localScale;
            map[source] = copy;
            map[from] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component clone = (Component)c.CloneShallow();
                copy.Attach(clone);
                map[c] = clone;
                copies.Add(clone);
            }
            foreach (Transform child in from)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, copies);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // One level deep: Object fields, and arrays, lists and dictionaries (copied so the clone owns them).
        private static void RemapFields(Component clone, Dictionary<Object, Object> map)
        {
            // Every declared field is walked, public or not; Unity's copy goes through
            // serialization, which also remaps references inside nested serializable classes.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = clone.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    object value = f.GetValue(clone);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped))
                        {
                            f.SetValue(clone, mapped);
                        }
                    }
                    else if (value is Array array)
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out Object mappedElement))
                            {
                                copy.SetValue(mappedElement, i);
                            }
                        }
                        f.SetValue(clone, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                        {
                            copy.Add(item is Object element && map.TryGetValue(element, out Object mappedElement) ? mappedElement : item);
                        }
                        f.SetValue(clone, copy);
                    }
                    else if (value is IDictionary dictionary && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
                    {
                        // Such as a VisualEffect's properties: each copy keeps its own values.
                        IDictionary copy = (IDictionary)Activator.CreateInstance(value.GetType());
                        // Unity does not serialize dictionaries, so its copies would not carry
                        // these entries over.
                        foreach (DictionaryEntry entry in dictionary)
                        {
                            copy.Add(entry.Key, entry.Value);
                        }
                        f.SetValue(clone, copy);
                    }
                }
            }
        }
    }
}
