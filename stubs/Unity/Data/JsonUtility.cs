// Stand-in for Unity's JsonUtility: serialized fields only, engine objects as {"instanceID": n}; hands on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            Converters = { new ObjectReferenceConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// The converter also matches the root value, so passing a UnityEngine.Object writes only
        /// {"instanceID": n}. Unity would write that object's serialized fields instead.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        // Live objects written by ToJson, so FromJson can turn their ids back into the same objects.
        static readonly Dictionary<int, WeakReference<Object>> written = new Dictionary<int, WeakReference<Object>>();

        // Public fields and [SerializeField] fields, not [NonSerialized] ones and never properties.
        sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var members = new List<MemberInfo>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    members.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.Name.Contains('<')));
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var obj = value as Object;
                var id = obj ? obj.GetInstanceID() : 0;
                if (obj) lock (written) written[id] = new WeakReference<Object>(obj);
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(id);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var token = Newtonsoft.Json.Linq.JToken.Load(reader);
                var id = (int?)token["instanceID"] ?? 0;
                Object obj = null;
                lock (written) if (written.TryGetValue(id, out var weak)) weak.TryGetTarget(out obj);
                // Unity resolves an instanceID to any live object. Here only objects written
                // earlier by ToJson, and not yet collected, are found; every other id reads as
                // null.
                return obj && t.IsInstanceOfType(obj) ? obj : null;
            }
        }
    }
}
