// Part of the Unity engine stand-in: how the host's commands and scene files name types,
// objects and values, and how "show" prints them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    public static class Values
    {
        static Dictionary<string, List<Type>> typesByName;

        static void IndexTypes()
        {
            typesByName = new Dictionary<string, List<Type>>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = a.GetName().Name;
                if (a.IsDynamic || n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("xunit") || n == "mscorlib" || n == "netstandard") continue;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    if (!typeof(Object).IsAssignableFrom(t)) continue;
                    foreach (string key in new[] { t.Name, t.FullName, t.FullName.Replace('+', '.') }.Distinct())
                    {
                        if (!typesByName.TryGetValue(key, out List<Type> list)) typesByName[key] = list = new List<Type>();
                        if (!list.Contains(t)) list.Add(t);
                    }
                }
            }
        }

        /// <summary>An engine object type by simple or full name; an ambiguous simple name asks for the full one.</summary>
        public static Type FindType(string name, Type baseType)
        {
            if (typesByName == null || !typesByName.ContainsKey(name)) IndexTypes();
            if (!typesByName.TryGetValue(name, out List<Type> list)) return null;
            Type[] fits = list.Where(baseType.IsAssignableFrom).ToArray();
            if (fits.Length > 1) throw new ArgumentException("'" + name + "' is ambiguous: " + string.Join(", ", fits.Select(t => t.FullName)));
            return fits.FirstOrDefault();
        }

        public static string PathOf(GameObject go)
        {
            if (go == null) return "null";
            var parts = new List<string>();
            for (Transform t = go.transform; t != null; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }

        /// <summary>A GameObject by its path of names from a root, inactive ones too; the loading scene first.</summary>
        public static GameObject FindByPath(string path)
        {
            string[] parts = Unquote(path).Trim('/').Split('/');
            IEnumerable<Transform> roots = (Runtime.loadingScene != null ? Runtime.loadingScene.roots : Enumerable.Empty<Transform>())
                .Concat(Runtime.LoadedScenes().SelectMany(s => s.roots).Select(g => g.transform));
            foreach (Transform root in roots.Where(r => r.name == parts[0]))
            {
                Transform found = parts.Length == 1 ? root : root.Find(string.Join("/", parts.Skip(1)));
                if (found != null) return found.gameObject;
            }
            return null;
        }

        public static string Unquote(string token)
        {
            if (token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"')
            {
                return token.Substring(1, token.Length - 2).Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return token;
        }

        /// <summary>Splits at top-level separators, keeping quoted strings and bracketed parts whole.</summary>
        public static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    current.Append(c);
                    if (c == '\\' && i + 1 < text.Length) current.Append(text[++i]);
                    else if (c == '"') quoted = false;
                    continue;
                }
                if (c == '"') quoted = true;
                else if (c == '[' || c == '(' || c == '{') depth++;
                else if (c == ']' || c == ')' || c == '}') depth--;
                bool split = depth == 0 && (separator == ' ' ? char.IsWhiteSpace(c) : c == separator);
                if (split)
                {
                    if (current.Length > 0 || separator != ' ') parts.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.Length > 0 || (separator != ' ' && parts.Count > 0)) parts.Add(current.ToString().Trim());
            return parts;
        }

        static float[] Floats(string text) =>
            text.Trim('(', ')').Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();

        /// <summary>Readers that other stand-ins add for their own value types; null means not theirs.</summary>
        public static readonly List<Func<string, Type, object>> Parsers = new List<Func<string, Type, object>>();

        /// <summary>Parses a command's value for a member of the given type.</summary>
        public static object Parse(string token, Type type)
        {
            token = token.Trim();
            foreach (Func<string, Type, object> parser in Parsers)
            {
                object parsed = parser(token, type);
                if (parsed != null) return parsed;
            }
            Type nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null) return token == "null" ? null : Parse(token, nullable);
            if (token == "null" && !type.IsValueType) return null;
            if (token.StartsWith("@")) return Reference(token.Substring(1), type);
            if (type == typeof(string) || type == typeof(object)) return Unquote(token);
            if (type == typeof(bool)) return token == "true" || token == "on" || token == "1";
            if (type.IsEnum)
            {
                string text = Unquote(token);
                return long.TryParse(text, out long number) ? Enum.ToObject(type, number) : Enum.Parse(type, text.Replace('|', ','), true);
            }
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(Unquote(token), type, CultureInfo.InvariantCulture);
            if (type == typeof(Vector2)) { float[] f = Floats(token); return new Vector2(f[0], f[1]); }
            if (type == typeof(Vector3)) { float[] f = Floats(token); return new Vector3(f[0], f[1], f.Length > 2 ? f[2] : 0f); }
            if (type == typeof(Vector4)) { float[] f = Floats(token); return new Vector4(f[0], f[1], f[2], f[3]); }
            if (type == typeof(Quaternion))
            {
                float[] f = Floats(token);
                return f.Length == 4 ? new Quaternion(f[0], f[1], f[2], f[3]) : Quaternion.Euler(f[0], f[1], f[2]);
            }
            if (type == typeof(LayerMask)) return (LayerMask)int.Parse(token, CultureInfo.InvariantCulture);
            if (type == typeof(Color)) { float[] f = Floats(token); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                string inner = token.Trim();
                if (inner.StartsWith("[") && inner.EndsWith("]")) inner = inner.Substring(1, inner.Length - 2);
                List<string> items = inner.Trim().Length == 0 ? new List<string>() : Split(inner, ',');
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (string item in items) list.Add(Parse(item, element));
                if (!type.IsArray) return list;
                Array array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            if (token.StartsWith("{") && token.EndsWith("}") && Serialization.IsSerializableClass(type))
            {
                object instance = Activator.CreateInstance(type, true);
                Serialization.FillDefaults(instance);
                foreach (string pair in Split(token.Substring(1, token.Length - 2), ',').Where(p => p.Length > 0))
                {
                    int eq = pair.IndexOf('=');
                    string name = pair.Substring(0, eq).Trim();
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    FieldInfo field = type.GetField(name, flags);
                    PropertyInfo property = field == null ? type.GetProperty(name, flags) : null;
                    if (field == null && property == null) throw new ArgumentException(type.Name + " has no field " + name);
                    if (field != null) field.SetValue(instance, Parse(pair.Substring(eq + 1), field.FieldType));
                    else property.SetValue(instance, Parse(pair.Substring(eq + 1), property.PropertyType));
                }
                return instance;
            }
            throw new ArgumentException("cannot read '" + token + "' as " + type.Name);
        }

        /// <summary>@NAME (an asset), @PATH (a GameObject, or its component of the wanted type) or @PATH:Component.</summary>
        public static object Reference(string reference, Type type)
        {
            if (Runtime.Assets.TryGetValue(reference, out Object asset))
            {
                if (!type.IsInstanceOfType(asset)) throw new ArgumentException("@" + reference + " is a " + asset.GetType().Name + ", not a " + type.Name);
                return asset;
            }
            string path = reference, componentName = null;
            int colon = reference.LastIndexOf(':');
            if (colon > 0)
            {
                path = reference.Substring(0, colon);
                componentName = reference.Substring(colon + 1);
            }
            GameObject go = FindByPath(path) ?? throw new ArgumentException("no object or asset named " + path);
            if (componentName != null)
            {
                Type componentType = FindType(componentName, typeof(Component)) ?? throw new ArgumentException("unknown component " + componentName);
                return go.GetComponent(componentType) ?? throw new ArgumentException(path + " has no " + componentName);
            }
            if (type.IsInstanceOfType(go)) return go;
            if (typeof(Transform).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                return go.GetComponent(type) ?? throw new ArgumentException(path + " has no " + type.Name);
            }
            throw new ArgumentException("@" + reference + " is not a " + type.Name);
        }

        /// <summary>How "show" prints a value.</summary>
        public static string Format(object value, int depth = 0)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string s:
                    return "\"" + s.Replace("\n", "\\n") + "\"";
                case GameObject go:
                    return go == null ? "null (destroyed)" : PathOf(go);
                case Component c:
                    return c == null ? "null (destroyed)" : PathOf(c.gameObject) + ":" + c.GetType().Name;
                case Object o:
                    return o == null ? "null (destroyed)" : "@" + o.name + " (" + o.GetType().Name + ")";
                case float f:
                    return f.ToString("0.###", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("0.###", CultureInfo.InvariantCulture);
                case bool b:
                    return b ? "true" : "false";
                case LayerMask mask:
                    return mask.value.ToString(CultureInfo.InvariantCulture);
                case UnityEventBase e:
                    return "(" + e.listeners.Count + " listeners)";
                case IList list:
                    if (depth > 2) return "[" + list.Count + " items]";
                    return "[" + string.Join(", ", list.Cast<object>().Take(20).Select(v => Format(v, depth + 1))) + (list.Count > 20 ? ", ..." : "") + "]";
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || (t.Namespace?.StartsWith("UnityEngine") ?? false)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (depth > 2 || !Serialization.IsSerializableClass(t)) return value.ToString();
            return "{" + string.Join(", ", Serialization.SerializedFields(t).Select(f => f.Name + "=" + Format(f.GetValue(value), depth + 1))) + "}";
        }
    }
}
