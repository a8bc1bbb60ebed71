// Stand-in for the Unity engine (JsonUtility, PlayerPrefs, Resources): written from what the game calls;
// not Unity's source. JSON goes through System.Text.Json; assets are JSON files shipped under Resources/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's JSON rules: public and [SerializeField] instance fields (not readonly, not [NonSerialized]) of
    /// [Serializable] types, List/arrays of them, enums as ints, engine structs (Vector2, Color...) as objects.
    /// Properties, dictionaries and object references are left out.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                NewLine = "\n",
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj, obj.GetType(), 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            }

            using JsonDocument document = Parse(json);
            // A new ScriptableObject is created and filled here, with its Awake and OnEnable run
            // first. Unity's FromJson instead rejects types derived from UnityEngine.Object, which
            // need FromJsonOverwrite.
            object target = typeof(ScriptableObject).IsAssignableFrom(type)
                ? ScriptableObject.CreateInstance(type)
                : CreateInstance(type);
            return FillObject(document.RootElement, target, type, 0);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            Type type = objectToOverwrite.GetType();
            if (type.IsValueType)
            {
                throw new ArgumentException("Cannot overwrite a boxed value type.");
            }
            using JsonDocument document = Parse(json);
            FillObject(document.RootElement, objectToOverwrite, type, 0);
        }

        private static JsonDocument Parse(string json)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return document;
        }

        // ---- which fields and types take part ----

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var levels = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t == typeof(Object) || (IsEngineType(t) && typeof(Object).IsAssignableFrom(t)))
                {
                    break;
                }
                levels.Add(t);
            }

            var seen = new HashSet<string>();
            for (int i = levels.Count - 1; i >= 0; i--)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly;
                foreach (FieldInfo field in levels[i].GetFields(flags))
                {
                    // Compiler-generated backing fields are always skipped, so an auto-property
                    // marked [field: SerializeField] is left out here, though Unity serializes it.
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsDefined(typeof(CompilerGeneratedAttribute), false))
                    {
                        continue;
                    }
                    if (!field.IsPublic && !HasSerializeField(field))
                    {
                        continue;
                    }
                    if (!IsSerializableType(field.FieldType, true) || !seen.Add(field.Name))
                    {
                        continue;
                    }
                    yield return field;
                }
            }
        }

        private static bool HasSerializeField(FieldInfo field)
        {
            foreach (object attribute in field.GetCustomAttributes(false))
            {
                string name = attribute.GetType().Name;
                if (name == "SerializeField" || name == "SerializeFieldAttribute")
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsEngineType(Type type)
        {
            return type.Assembly == typeof(JsonUtility).Assembly;
        }

        private static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum)
            {
                return type != typeof(IntPtr) && type != typeof(UIntPtr);
            }
            Type element = ElementType(type);
            if (element != null)
            {
                return allowCollection && IsSerializableType(element, false);
            }
            // Fields that reference a UnityEngine.Object are skipped entirely here, whereas
            // Unity's ToJson writes them as an object holding the instance ID.
            if (type.IsAbstract || type.IsInterface || type.IsPointer || typeof(Object).IsAssignableFrom(type))
            {
                return false;
            }
            if (IsEngineType(type) && type.IsValueType)
            {
                return true;
            }
            if (type.Assembly == typeof(object).Assembly || (type.Namespace != null && type.Namespace.StartsWith("System")))
            {
                return false;
            }
            if (type.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>Element type of a one-dimensional array or a List&lt;T&gt;; null for anything else.</summary>
        private static Type ElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return type.GetGenericArguments()[0];
            }
            return null;
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        // ---- writing ----

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            if (depth <= MaxDepth)
            {
                foreach (FieldInfo field in SerializedFields(type))
                {
                    if (depth == MaxDepth && !IsLeaf(field.FieldType))
                    {
                        continue;
                    }
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.GetValue(obj), field.FieldType, depth + 1);
                }
            }
            writer.WriteEndObject();
        }

        private static bool IsLeaf(Type type)
        {
            return type.IsPrimitive || type == typeof(string) || type.IsEnum;
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? string.Empty);
                return;
            }
            if (type.IsEnum)
            {
                WriteInteger(writer, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
                return;
            }
            if (type.IsPrimitive)
            {
                WritePrimitive(writer, value);
                return;
            }

            Type element = ElementType(type);
            if (element != null)
            {
                writer.WriteStartArray();
                if (value is IEnumerable items)
                {
                    foreach (object item in items)
                    {
                        WriteValue(writer, item, element, depth);
                    }
                }
                writer.WriteEndArray();
                return;
            }

            // A null [Serializable] class is written as a default instance, as Unity does.
            WriteObject(writer, value ?? CreateInstance(type), type, depth);
        }

        private static void WritePrimitive(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case bool b:
                    writer.WriteBooleanValue(b);
                    break;
                case float f:
                    if (float.IsFinite(f))
                    {
                        writer.WriteNumberValue(f);
                    }
                    else
                    {
                        writer.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                case double d:
                    if (double.IsFinite(d))
                    {
                        writer.WriteNumberValue(d);
                    }
                    else
                    {
                        writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                case char c:
                    writer.WriteNumberValue((int)c);
                    break;
                default:
                    WriteInteger(writer, value);
                    break;
            }
        }

        private static void WriteInteger(Utf8JsonWriter writer, object value)
        {
            if (value is ulong u)
            {
                writer.WriteNumberValue(u);
            }
            else
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
        }

        // ---- reading ----

        /// <summary>Reads the keys present in the element into target; missing keys keep their values.</summary>
        private static object FillObject(JsonElement element, object target, Type type, int depth)
        {
            if (element.ValueKind != JsonValueKind.Object || depth > MaxDepth)
            {
                return target;
            }
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (!element.TryGetProperty(field.Name, out JsonElement value))
                {
                    continue;
                }
                if (depth == MaxDepth && !IsLeaf(field.FieldType))
                {
                    continue;
                }
                if (TryReadValue(value, field.FieldType, field.GetValue(target), depth + 1, out object result))
                {
                    field.SetValue(target, result);
                }
            }
            return target;
        }

        private static bool TryReadValue(JsonElement element, Type type, object existing, int depth, out object result)
        {
            result = existing;
            if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
            {
                return false;
            }
            if (type == typeof(string))
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    result = element.GetString();
                    return true;
                }
                if (element.ValueKind == JsonValueKind.Number)
                {
                    result = element.GetRawText();
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                if (element.ValueKind == JsonValueKind.String
                    && Enum.TryParse(type, element.GetString(), true, out object named))
                {
                    result = named;
                    return true;
                }
                if (TryReadNumber(element, Enum.GetUnderlyingType(type), out object number))
                {
                    result = Enum.ToObject(type, number);
                    return true;
                }
                return false;
            }
            if (type.IsPrimitive)
            {
                if (TryReadNumber(element, type, out object primitive))
                {
                    result = primitive;
                    return true;
                }
                return false;
            }

            Type elementType = ElementType(type);
            if (elementType != null)
            {
                if (element.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (JsonElement item in element.EnumerateArray())
                {
                    object initial = elementType == typeof(string) ? null : CreateInstance(elementType);
                    TryReadValue(item, elementType, initial, depth, out object read);
                    list.Add(read);
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, list.Count);
                    list.CopyTo(array, 0);
                    result = array;
                }
                else
                {
                    result = list;
                }
                return true;
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Structs are filled as a boxed copy; a class already present is overwritten in place.
            result = FillObject(element, existing ?? CreateInstance(type), type, depth);
            return true;
        }

        private static bool TryReadNumber(JsonElement element, Type type, out object result)
        {
            result = null;
            if (type == typeof(bool))
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.True:
                        result = true;
                        return true;
                    case JsonValueKind.False:
                        result = false;
                        return true;
                    case JsonValueKind.Number:
                        result = element.GetDouble() != 0d;
                        return true;
                    case JsonValueKind.String:
                        if (bool.TryParse(element.GetString(), out bool parsed))
                        {
                            result = parsed;
                            return true;
                        }
                        return false;
                    default:
                        return false;
                }
            }

            string text;
            if (element.ValueKind == JsonValueKind.Number)
            {
                text = element.GetRawText();
            }
            else if (element.ValueKind == JsonValueKind.String)
            {
                text = element.GetString();
            }
            else
            {
                return false;
            }

            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (type == typeof(float) || type == typeof(double))
            {
                if (!double.TryParse(text, NumberStyles.Float, invariant, out double d))
                {
                    return false;
                }
                result = type == typeof(float) ? (object)(float)d : d;
                return true;
            }
            if (type == typeof(ulong))
            {
                if (ulong.TryParse(text, NumberStyles.Integer, invariant, out ulong u))
                {
                    result = u;
                    return true;
                }
            }
            else if (long.TryParse(text, NumberStyles.Integer, invariant, out long l))
            {
                result = ConvertInteger(l, type);
                return true;
            }
            if (double.TryParse(text, NumberStyles.Float, invariant, out double whole))
            {
                result = type == typeof(ulong) ? (object)(ulong)whole : ConvertInteger((long)whole, type);
                return true;
            }
            return false;
        }

        private static object ConvertInteger(long value, Type type)
        {
            // Out-of-range values wrap as a C cast would rather than throwing.
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Char => (char)value,
                TypeCode.SByte => (sbyte)value,
                TypeCode.Byte => (byte)value,
                TypeCode.Int16 => (short)value,
                TypeCode.UInt16 => (ushort)value,
                TypeCode.Int32 => (int)value,
                TypeCode.UInt32 => (uint)value,
                TypeCode.UInt64 => (ulong)value,
                _ => (object)value
            };
        }
    }

    /// <summary>Float preferences kept in PlayerPrefs.json under Application.persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static Dictionary<string, float> values;

        public static float GetFloat(string key, float defaultValue)
        {
            return Values.TryGetValue(key, out float value) ? value : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Values[key] = value;
            // Every SetFloat rewrites the whole file at once, whereas Unity keeps changes in
            // memory until Save is called or the application quits.
            Save();
        }

        public static void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var options = new JsonWriterOptions
            {
                Indented = true,
                IndentSize = 4,
                NewLine = "\n",
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();
                var keys = new List<string>(Values.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    writer.WriteNumber(key, Values[key]);
                }
                writer.WriteEndObject();
            }
            File.WriteAllBytes(path, stream.ToArray());
        }

        /// <summary>Forgets the cached values; the next access reloads from the current persistentDataPath.</summary>
        internal static void ResetState()
        {
            values = null;
        }

        /// <summary>
        /// Unity keeps preferences in a platform store, such as the Windows registry, rather than
        /// in a file under persistentDataPath.
        /// </summary>
        private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        private static Dictionary<string, float> Values
        {
            get
            {
                if (values == null)
                {
                    values = Load();
                }
                return values;
            }
        }

        private static Dictionary<string, float> Load()
        {
            var loaded = new Dictionary<string, float>();
            string path = FilePath;
            if (!File.Exists(path))
            {
                return loaded;
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.Number)
                        {
                            loaded[property.Name] = (float)property.Value.GetDouble();
                        }
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                Debug.LogWarning("PlayerPrefs file could not be read: " + path + " (" + e.Message + ")");
            }
            return loaded;
        }
    }

    /// <summary>
    /// ScriptableObject assets are JSON files under Resources/ next to the game; nothing else is shipped,
    /// so other asset types load as null (Load) or nothing (LoadAll).
    /// </summary>
    public static class Resources
    {
        private const string Extension = ".json";
        private static readonly Dictionary<string, ScriptableObject> cache = new Dictionary<string, ScriptableObject>();

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            if (!typeof(ScriptableObject).IsAssignableFrom(typeof(T)) || path == null)
            {
                return found.ToArray();
            }

            string key = Normalize(path);
            string folder = key.Length == 0 ? Root : Path.Combine(Root, key);
            var assetPaths = new List<string>();
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*" + Extension, SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(Root, file).Replace('\\', '/');
                    assetPaths.Add(relative.Substring(0, relative.Length - Extension.Length));
                }
                assetPaths.Sort(StringComparer.Ordinal);
            }
            else if (File.Exists(Path.Combine(Root, key + Extension)))
            {
                assetPaths.Add(key);
            }

            foreach (string assetPath in assetPaths)
            {
                if (Load(assetPath, typeof(T)) is T asset)
                {
                    found.Add(asset);
                }
            }
            return found.ToArray();
        }

        private static Object Load(string path, Type type)
        {
            if (path == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                return null;
            }

            string key = Normalize(path);
            if (cache.TryGetValue(key, out ScriptableObject cached) && cached != null)
            {
                return type.IsInstanceOfType(cached) ? cached : null;
            }

            string file = Path.Combine(Root, key + Extension);
            if (!File.Exists(file))
            {
                return null;
            }

            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            try
            {
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            }
            catch (ArgumentException e)
            {
                Debug.LogWarning("Resources: " + key + " could not be read as " + type.Name + " (" + e.Message + ")");
                return null;
            }
            asset.name = Path.GetFileName(key);
            cache[key] = asset;
            return asset;
        }

        private static string Normalize(string path)
        {
            string key = path.Replace('\\', '/').Trim('/');
            // A trailing .json is stripped, so a path given with the extension still loads here,
            // whereas Unity expects resource paths without extensions and loads nothing when one
            // is given.
            if (key.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring(0, key.Length - Extension.Length);
            }
            return key;
        }
    }
}
