// Part of the Unity engine stand-in: which fields Unity serializes, and the defaults it gives
// them when a component or asset is created (events, lists and arrays empty, [Serializable]
// classes new, strings empty).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    public static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The serialized fields of a type and its bases: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
        public static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializableType(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            fieldCache[type] = fields;
            return fields;
        }

        public static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElementType(t.GetGenericArguments()[0]);
            return IsSerializableClass(t);
        }

        static bool IsElementType(Type t) =>
            !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializableType(t);

        /// <summary>A plain [Serializable] class or struct, or one of the engine's value types and events.</summary>
        public static bool IsSerializableClass(Type t)
        {
            if (t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            // Every value type in a UnityEngine namespace counts as serializable here, whereas
            // Unity's serializer handles only certain built-in structs such as Vector3, Color,
            // Quaternion and LayerMask and skips the others.
            if (t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) return true;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return false;
            return t.IsSerializable && !typeof(Object).IsAssignableFrom(t) && (t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null);
        }

        /// <summary>Gives null serialized fields the values Unity's serializer gives them.</summary>
        public static void FillDefaults(object target) => FillDefaults(target, 0);

        static void FillDefaults(object target, int depth)
        {
            // Filling stops after eight levels of nesting and leaves deeper fields null, while
            // Unity's serializer goes down ten levels before it stops.
            if (depth > 7) return;
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                Type t = f.FieldType;
                if (t.IsValueType)
                {
                    if (!t.IsPrimitive && !t.IsEnum && t.IsSerializable && SerializedFields(t).Length > 0)
                    {
                        object boxed = f.GetValue(target);
                        FillDefaults(boxed, depth + 1);
                        f.SetValue(target, boxed);
                    }
                    continue;
                }
                if (f.GetValue(target) != null || typeof(Object).IsAssignableFrom(t)) continue;
                object value = DefaultFor(t);
                if (value == null) continue;
                f.SetValue(target, value);
                if (!(value is string) && !(value is IList) && !(value is UnityEventBase)) FillDefaults(value, depth + 1);
            }
        }

        static object DefaultFor(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (IsSerializableClass(t)) return Activator.CreateInstance(t, true);
            return null;
        }
    }
}
