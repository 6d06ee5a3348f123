// Stand-in for UnityEngine.JsonUtility (UnityEngine.JSONSerializeModule) over System.Text.Json, with the engine's field
// rules: public (or [SerializeField]) instance fields of supported types, never properties, [NonSerialized] skipped;
// null strings, arrays, lists and [Serializable] objects are written as empty ones; missing JSON fields keep defaults.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);
        static readonly ConcurrentDictionary<Type, bool> recursive = new ConcurrentDictionary<Type, bool>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            // Null or empty JSON throws in this stub, whereas Unity's FromJson returns null for
            // it.
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (json.TrimStart()[0] != '{') throw new ArgumentException("JSON must represent an object type.");
            try { return JsonSerializer.Deserialize(json, type, compact); }
            catch (JsonException error) { throw new ArgumentException("JSON parse error: " + error.Message, error); }
        }

        static JsonSerializerOptions Options(bool indented)
        {
            var options = new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = indented,
                IndentSize = 4,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFields } },
            };
            options.MakeReadOnly();
            return options;
        }

        // Replaces the members System.Text.Json found with the fields the engine would serialize, base class first.
        static void UnityFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            var names = new HashSet<string>();
            foreach (var field in Fields(info.Type))
            {
                if (!names.Add(field.Name)) continue;
                var property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                var type = field.FieldType;
                property.Get = obj => Filled(field.GetValue(obj), type);
                property.Set = (obj, value) => field.SetValue(obj, value);
                info.Properties.Add(property);
            }
            var t = info.Type;
            if (!t.IsValueType && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) == null && t.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                try { info.CreateObject = () => Activator.CreateInstance(t, true); } catch (InvalidOperationException) { }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new Stack<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Push(t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                        && !f.IsDefined(typeof(CompilerGeneratedAttribute), false) && Supported(f.FieldType, true))
                        yield return f;
        }

        static bool Supported(Type t, bool allowCollection)
        {
            if (t.IsEnum || t == typeof(string) || (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr))) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Supported(t.GetElementType(), false);
            if (IsList(t)) return allowCollection && Supported(t.GetGenericArguments()[0], false);
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
            if ((t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // Like the engine, nothing is written as null: an empty value of the field's type stands in.
        static object Filled(object value, Type type)
        {
            if (value != null) return value;
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (IsList(type)) return Activator.CreateInstance(type);
            if (type.IsClass && !Recursive(type, type, new HashSet<Type>()))
                try { return Activator.CreateInstance(type, true); } catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
            return null;
        }

        // Whether filling a null of this type would go on forever (a serialized field leads back to the type).
        static bool Recursive(Type root, Type type, HashSet<Type> seen)
        {
            if (type == root && seen.Count > 0) return true;
            if (!seen.Add(type)) return false;
            if (type == root && recursive.TryGetValue(root, out var known)) return known;
            bool result = false;
            foreach (var f in Fields(type))
            {
                var t = f.FieldType;
                if (!t.IsArray && !IsList(t) && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && Recursive(root, t, seen)) { result = true; break; }
            }
            if (type == root) recursive[root] = result;
            return result;
        }
    }
}
