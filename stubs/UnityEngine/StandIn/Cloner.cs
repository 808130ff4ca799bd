// Part of the Unity engine stand-in: Instantiate. A GameObject is copied with its whole hierarchy;
// serialized fields are copied deeply, and references to objects inside the copied hierarchy
// point at their copies. Assets are copied field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Serialization.FillDefaults(copy);
                var assetMap = new Dictionary<Object, Object> { [original] = copy };
                CopyFields(original, copy, assetMap);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
                if (pair.Key is Behaviour b) ((Behaviour)pair.Value).enabled = b.enabled;
            }
            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, false);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (worldPositionStays)
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }
            clone.SetActive(source.activeSelf);
            return map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SetActive(false);
            go.tag = source.tag;
            go.layer = source.layer;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = Runtime.CreateComponent(go, c.GetType());
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Serialization.SerializedFields(from.GetType()))
            {
                f.SetValue(to, Copy(f.GetValue(from), f.FieldType, map, 0));
            }
        }

        static object Copy(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || type.IsPrimitive || type.IsEnum) return value;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            // Every UnityEvent field in the copy starts with no listeners, whereas Unity's
            // Instantiate keeps the persistent listeners and points any references inside the
            // hierarchy at the copies.
            if (value is UnityEventBase) return Activator.CreateInstance(value.GetType());
            // Below seven levels of nesting the copy shares the original's object, whereas Unity's
            // serializer copies nested values down to its own depth limit of ten.
            if (depth > 7) return value;
            if (value is Array array)
            {
                Type element = type.GetElementType() ?? value.GetType().GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), element, map, depth + 1), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                Type element = value.GetType().GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Copy(item, element, map, depth + 1));
                return copy;
            }
            Type actual = value.GetType();
            if (!Serialization.IsSerializableClass(actual)) return value;
            object result = actual.IsValueType ? value : Activator.CreateInstance(actual, true);
            foreach (FieldInfo f in Serialization.SerializedFields(actual))
            {
                f.SetValue(result, Copy(f.GetValue(value), f.FieldType, map, depth + 1));
            }
            return result;
        }
    }
}
