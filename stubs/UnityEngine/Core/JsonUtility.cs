// Stand-in for the Unity engine's JsonUtility (UnityEngine): JSON of the fields Unity serializes
// (public or [SerializeField]), with Unity's rules (nulls written as empty values, no dictionaries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || obj is IList) return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Activator.CreateInstance(type, true);
            return Overwrite(json, target);
        }


        static object Overwrite(string json, object target)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return ReadInto(doc.RootElement, target, 0);
            }
        }

        // ---- writing ----

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int indent, int depth)
        {
            FieldInfo[] fields = StandIn.Serialization.SerializedFields(obj.GetType());
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in fields)
            {
                if (!Writable(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, indent + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, indent + 1, depth + 1);
            }
            if (!first) NewLine(sb, pretty, indent);
            sb.Append('}');
        }

        static bool Writable(Type t) => !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>));

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int indent, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { sb.Append((int)(char)value); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                sb.Append("{\"instanceID\":").Append(o != null ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                sb.Append('[');
                var list = value as IList;
                if (list != null && depth <= 10)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, pretty, indent + 1);
                        WriteValue(sb, list[i] ?? Blank(element), element, pretty, indent + 1, depth + 1);
                    }
                    if (list.Count > 0) NewLine(sb, pretty, indent);
                }
                sb.Append(']');
                return;
            }
            if (depth > 10) { sb.Append("{}"); return; }
            // The nested object's fields are read from its runtime type, so a derived instance
            // also writes its extra fields, while Unity writes a plain serializable class by the
            // field's declared type.
            WriteObject(sb, value ?? Blank(type), pretty, indent, depth);
        }

        static object Blank(Type t) => t == typeof(string) ? "" : Activator.CreateInstance(t, true);

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static void NewLine(StringBuilder sb, bool pretty, int indent)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', indent * 4);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        static object ReadInto(JsonElement e, object target, int depth)
        {
            foreach (FieldInfo f in StandIn.Serialization.SerializedFields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                if (TryRead(v, f.FieldType, f.GetValue(target), depth, out object value)) f.SetValue(target, value);
            }
            return target;
        }

        static bool TryRead(JsonElement v, Type type, object existing, int depth, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    if (v.ValueKind == JsonValueKind.String) { value = v.GetString(); return true; }
                    if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetRawText(); return true; }
                    return false;
                }
                if (type == typeof(bool))
                {
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                    if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; }
                    return false;
                }
                if (type.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.Number) { value = Enum.ToObject(type, v.GetInt64()); return true; }
                    if (v.ValueKind == JsonValueKind.String && Enum.TryParse(type, v.GetString(), out object parsed)) { value = parsed; return true; }
                    return false;
                }
                if (type.IsPrimitive)
                {
                    if (v.ValueKind == JsonValueKind.Number)
                    {
                        value = Convert.ChangeType(type == typeof(float) || type == typeof(double) ? (object)v.GetDouble() : v.GetRawText().Contains(".") || v.GetRawText().Contains("e") || v.GetRawText().Contains("E") ? (object)Math.Truncate(v.GetDouble()) : v.GetInt64(), type, CultureInfo.InvariantCulture);
                        return true;
                    }
                    if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        value = Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                        return true;
                    }
                    return false;
                }
                Type element = ElementType(type);
                if (element != null)
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    var items = new List<object>();
                    foreach (JsonElement item in v.EnumerateArray())
                    {
                        items.Add(TryRead(item, element, null, depth + 1, out object x) ? x : Blank(element));
                    }
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (object x in items) list.Add(x);
                        value = list;
                    }
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object || depth > 10) return false;
                if (!StandIn.Serialization.IsSerializableClass(type)) return false;
                object target = existing ?? Activator.CreateInstance(type, true);
                value = ReadInto(v, target, depth + 1);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
