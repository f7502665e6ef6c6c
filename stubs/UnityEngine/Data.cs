// Stand-in for Unity's JsonUtility and PlayerPrefs. It is not Unity: JsonUtility writes and reads the
// public and [SerializeField] fields of [Serializable] types (enums as numbers, Vector3 and Color as
// objects); PlayerPrefs keeps its keys in one JSON file between runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var s = new StringBuilder(); Write(s, obj, prettyPrint, 0); return s.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return Read(doc.RootElement, type);
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Base class fields first, each class's in declaration order.
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.InsertRange(0, Array.FindAll(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                    f => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && Serializable(f.FieldType)));
            return list;
        }
        /// <summary>
        /// Arrays and Lists whose elements are themselves arrays or Lists pass this check, so
        /// jagged and nested containers are written and read here; Unity's JsonUtility does not
        /// serialize such nested containers.
        /// </summary>
        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]))
            || (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace != "System" && t.Namespace != "System.Collections.Generic");

        static void Write(StringBuilder s, object value, bool pretty, int depth)
        {
            switch (value)
            {
                case null: s.Append("null"); return;
                case string text:
                    s.Append('"');
                    foreach (var ch in text) s.Append(ch == '"' ? "\\\"" : ch == '\\' ? "\\\\" : ch == '\n' ? "\\n" : ch < ' ' ? "\\u" + ((int)ch).ToString("x4") : ch.ToString());
                    s.Append('"'); return;
                case bool b: s.Append(b ? "true" : "false"); return;
                case float f: s.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: s.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case Enum e: s.Append(Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture)); return;
                case IConvertible c when value.GetType().IsPrimitive: s.Append(c.ToString(CultureInfo.InvariantCulture)); return;
                case IList list:
                    s.Append('[');
                    for (int i = 0; i < list.Count; i++) { if (i > 0) s.Append(','); Line(s, pretty, depth + 1); Write(s, list[i], pretty, depth + 1); }
                    if (list.Count > 0) Line(s, pretty, depth);
                    s.Append(']'); return;
            }
            s.Append('{'); bool first = true;
            foreach (var f in Fields(value.GetType()))
            {
                if (!first) s.Append(','); first = false;
                Line(s, pretty, depth + 1);
                s.Append('"').Append(f.Name).Append("\":"); if (pretty) s.Append(' ');
                var v = f.GetValue(value);
                if (v == null && !f.FieldType.IsValueType && f.FieldType != typeof(string)) v = f.FieldType.IsArray ? Array.CreateInstance(f.FieldType.GetElementType(), 0) : Activator.CreateInstance(f.FieldType);
                Write(s, v ?? "", pretty, depth + 1);
            }
            if (!first) Line(s, pretty, depth);
            s.Append('}');
        }
        static void Line(StringBuilder s, bool pretty, int depth) { if (pretty) s.Append('\n').Append(' ', depth * 4); }

        static object Read(JsonElement e, Type type)
        {
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0);
            if (type.IsPrimitive) return Convert.ChangeType(e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0, type, CultureInfo.InvariantCulture);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                if (e.ValueKind == JsonValueKind.Array) foreach (var item in e.EnumerateArray()) items.Add(Read(item, element));
                if (type.IsArray) { var a = Array.CreateInstance(element, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var l = (IList)Activator.CreateInstance(type); foreach (var item in items) l.Add(item); return l;
            }
            var target = Activator.CreateInstance(type, true);
            if (e.ValueKind != JsonValueKind.Object) return target;
            foreach (var f in Fields(type))
                if (e.TryGetProperty(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType));
            return target;
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string file;
        /// <summary>The file that keeps the keys; UNITY_PLAYERPREFS names another (tests point it at a scratch file).</summary>
        public static string File
        {
            get => file ?? (file = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS") is string f && f.Length > 0 ? f
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalrotec", "playerprefs.json"));
            set { file = value; values = null; }
        }
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)); } catch { }
                return values ?? (values = new Dictionary<string, string>());
            }
        }
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File)));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
        }
    }
}
