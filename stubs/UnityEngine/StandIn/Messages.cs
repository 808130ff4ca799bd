// Part of the Unity engine stand-in: messages (Awake, Update, OnTriggerEnter, ...) found by name
// on a script's class and its bases, private ones too, as Unity finds them. An exception in a
// message is logged and the caller goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (cache.TryGetValue(key, out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && !m.IsGenericMethodDefinition)
                    .OrderByDescending(m => m.GetParameters().Length == argCount)
                    .FirstOrDefault(m => m.GetParameters().Length == argCount || m.GetParameters().Length == 0);
                if (method != null) break;
            }
            cache[key] = method;
            return method;
        }

        /// <summary>Sends a message; returns whether the object has it. IEnumerator results run as coroutines.</summary>
        public static bool Send(object target, string name, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), name, args.Length);
            if (method == null) return false;
            object result = Invoke(target, method, args);
            if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            return true;
        }

        /// <summary>Calls a method by name and returns its result (null when it has none or threw).</summary>
        public static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), name, args.Length);
            if (method == null)
            {
                Debug.LogError("Method " + name + " not found on " + target.GetType().Name);
                return null;
            }
            return Invoke(target, method, args);
        }

        static object Invoke(object target, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(target, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
