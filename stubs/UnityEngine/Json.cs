// Stand-in for the Unity engine: JsonUtility, handed on to System.Text.Json by walking fields with reflection.
// Public instance fields of [Serializable] types; statics, properties, readonly and [NonSerialized] fields are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(ms, options)) WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        // Constructs T with its parameterless constructor (so field initializers run), then sets the keys present.
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object o = Create(typeof(T));
                Fill(o, doc.RootElement);
                return (T)o;
            }
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsCustom(Type t)
            => !t.IsPrimitive && !t.IsEnum && !t.IsArray && !t.IsInterface && !t.IsAbstract && !t.IsGenericTypeDefinition
                && (t.Namespace == "UnityEngine" ? t.IsValueType && t != typeof(Matrix4x4)
                    : t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal) && !typeof(Delegate).IsAssignableFrom(t));

        static bool Supported(Type t, bool inner = false)
        {
            if (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return !inner && t.GetArrayRank() == 1 && Supported(t.GetElementType(), true);
            if (IsList(t)) return !inner && Supported(t.GetGenericArguments()[0], true);
            return IsCustom(t);
        }

        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out FieldInfo[] f)) return f;
            var chain = new List<Type>();
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            var list = new List<FieldInfo>();
            // Only public fields are collected, so a private field marked [SerializeField], which
            // Unity's JsonUtility does serialize, is neither written nor read here.
            foreach (Type b in chain)
                foreach (FieldInfo fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!fi.IsDefined(typeof(NonSerializedAttribute), false) && !fi.IsInitOnly && Supported(fi.FieldType)) list.Add(fi);
            return fieldCache[t] = list.ToArray();
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return c != null ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        static void WriteObject(Utf8JsonWriter w, object o)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(o), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v);
                if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteNumberValue(0);
                else if (t == typeof(float)) w.WriteNumberValue((float)v);
                else w.WriteNumberValue(d);
            }
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t.IsArray || IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, item, e);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Create(t));
        }

        static void Fill(object o, JsonElement e)
        {
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                try { f.SetValue(o, Read(v, f.FieldType)); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is OverflowException || ex is InvalidCastException) { }
            }
        }

        // A value of the wrong kind throws InvalidOperationException, and the field keeps its initial value.
        static object Read(JsonElement v, Type t)
        {
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.Null ? "" : v.GetString();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t == typeof(float)) return (float)v.GetDouble();
            if (t == typeof(double)) return v.GetDouble();
            if (t == typeof(ulong)) return v.GetUInt64();
            if (t.IsEnum) return Enum.ToObject(t, v.TryGetInt64(out long n) ? n : (long)v.GetDouble());
            if (t.IsPrimitive) return Convert.ChangeType(v.TryGetInt64(out long i) ? i : (long)v.GetDouble(), t);
            if (t.IsArray || IsList(t))
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = new List<object>();
                if (v.ValueKind != JsonValueKind.Null) foreach (JsonElement item in v.EnumerateArray()) items.Add(Read(item, et));
                if (t.IsArray)
                {
                    Array a = Array.CreateInstance(et, items.Count);
                    for (int k = 0; k < items.Count; k++) a.SetValue(items[k], k);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object o = Create(t);
            if (v.ValueKind != JsonValueKind.Null)
            {
                if (v.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("not an object");
                Fill(o, v);
            }
            return o;
        }
    }
}
