// Part of the Unity engine stand-in: what a Unity scene file would have wired. After a scene's
// lines ran, every serialized reference that is still null (shown in the inspector, and not
// set by a line of the scene, "set ... null" included) gets
// filled: a child named after the field when there is one; else a new child object named after
// the field carrying that type for UI parts and GameObject and Transform slots; else, for
// singletons (managers that keep their instance in a static member), the only instance in the
// loaded scenes.
// Other engine components stay null. Assets get blank placeholders. The engine's own components
// are left as they are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class SceneFill
    {
        /// <summary>The concrete type a scene would carry in a slot of an abstract engine type.</summary>
        public static readonly Dictionary<Type, Type> Concrete = new Dictionary<Type, Type>
        {
            [typeof(TMPro.TMP_Text)] = typeof(TMPro.TextMeshProUGUI),
        };

        /// <summary>Members a scene's set lines wrote (null too): they are never filled.</summary>
        internal static readonly HashSet<(object, string)> Explicit = new HashSet<(object, string)>();

        internal static void Fill(SceneData scene)
        {
            var queue = new Queue<Component>();
            foreach (Transform root in scene.roots.ToArray())
            {
                foreach (GameObject go in root.gameObject.SelfAndDescendants(true))
                {
                    foreach (Component c in go.components) queue.Enqueue(c);
                }
            }
            var done = new HashSet<Component>();
            while (queue.Count > 0)
            {
                Component c = queue.Dequeue();
                if (IsEngineType(c.GetType()) || !done.Add(c)) continue;
                FillObject(c, c.gameObject, queue, 0);
            }
            Explicit.Clear();
        }

        static void FillObject(object target, GameObject owner, Queue<Component> queue, int depth)
        {
            foreach (FieldInfo f in Serialization.SerializedFields(target.GetType()))
            {
                Type t = f.FieldType;
                object value = f.GetValue(target);
                if (typeof(Object).IsAssignableFrom(t))
                {
                    if (value != null || f.GetCustomAttribute<HideInInspector>() != null || Explicit.Contains((target, f.Name))) continue;
                    Object resolved = Resolve(t, f.Name, owner, queue);
                    if (resolved != null) f.SetValue(target, resolved);
                }
                else if (depth < 3 && value != null && !t.IsPrimitive && !t.IsEnum && t != typeof(string)
                         && Serialization.IsSerializableClass(t) && !(value is Events.UnityEventBase) && t.Namespace?.StartsWith("UnityEngine") != true)
                {
                    FillObject(value, owner, queue, depth + 1);
                    if (t.IsValueType) f.SetValue(target, value);
                }
            }
        }

        static Object Resolve(Type type, string fieldName, GameObject owner, Queue<Component> queue)
        {
            if (Concrete.TryGetValue(type, out Type concrete)) type = concrete;
            if (type.IsAbstract || type.IsInterface || type == typeof(Object) || type == typeof(Component)) return null;
            Transform named = owner.transform.Find(fieldName);
            if (type == typeof(GameObject)) return (named ?? NewChild(owner, fieldName, typeof(Transform))).gameObject;
            if (typeof(Transform).IsAssignableFrom(type)) return named ?? NewChild(owner, fieldName, type);
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (named != null)
                {
                    Component existing = named.GetComponent(type);
                    if (existing != null) return existing;
                    return Added(named.gameObject.AddComponent(type), queue);
                }
                if (IsUiPart(type))
                {
                    Transform child = NewChild(owner, fieldName, typeof(Transform));
                    return Added(child.gameObject.AddComponent(type), queue);
                }
                if (IsEngineType(type) || !IsSingleton(type)) return null;
                Object[] instances = Object.FindObjectsOfType(type, true);
                return instances.Length == 1 ? instances[0] : null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject placeholder = ScriptableObject.CreateInstance(type);
                placeholder.name = fieldName;
                return placeholder;
            }
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var asset = (Object)Activator.CreateInstance(type, true);
                asset.name = fieldName;
                return asset;
            }
            return null;
        }

        /// <summary>A manager that keeps its one instance in a static member of its own type.</summary>
        static bool IsSingleton(Type type)
        {
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                if (t.GetFields(statics).Any(f => f.FieldType == type) || t.GetProperties(statics).Any(p => p.PropertyType == type)) return true;
            }
            return false;
        }

        static bool IsEngineType(Type type) => type.Namespace != null && type.Namespace.StartsWith("UnityEngine");

        static bool IsUiPart(Type type) =>
            type.Namespace != null && (type.Namespace.StartsWith("UnityEngine.UI") || type.Namespace.StartsWith("TMPro"));

        static Transform NewChild(GameObject owner, string name, Type transformType)
        {
            var go = transformType == typeof(RectTransform) ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            return go.transform;
        }

        static Component Added(Component component, Queue<Component> queue)
        {
            if (component != null)
            {
                foreach (Component c in component.gameObject.components) queue.Enqueue(c);
            }
            return component;
        }
    }
}
