// Stand-in for the engine's JsonUtility (UnityEngine), handed on to System.Text.Json: public
// fields only (nested [Serializable] classes, arrays, Vector2/3 and Color by field name), exact
// names; fields missing from the text keep their initial values; unknown names are ignored;
// malformed text throws ArgumentException.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = NewOptions();

        private static JsonSerializerOptions NewOptions()
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(FieldsOnly);
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                PropertyNameCaseInsensitive = false,
                TypeInfoResolver = resolver,
            };
        }

        // The engine serialises fields, not properties; objects are made with their own
        // constructor (non-public too) so field initialisers stand for the missing fields.
        private static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                if (!(info.Properties[i].AttributeProvider is FieldInfo))
                    info.Properties.RemoveAt(i);
            }
            Type type = info.Type;
            if (info.CreateObject == null && !type.IsAbstract && !type.IsInterface)
                info.CreateObject = () => Activator.CreateInstance(type, true);
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            try
            {
                return JsonSerializer.Deserialize(json, type, Options);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, nameof(json), ex);
            }
            catch (NotSupportedException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, nameof(json), ex);
            }
        }
    }
}
