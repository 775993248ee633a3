// Stand-in for the engine's Debug, Application, Random, Event/EventType, JsonUtility and script attributes
// (UnityEngine): logs go to Application.logMessageReceived; JSON through Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        private static void Write(LogType type, object message)
        {
            Application.Raise(message?.ToString() ?? "Null", type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// The stack trace handed to logMessageReceived is always an empty string here, while the
        /// engine passes the stack trace of the log call.
        /// </summary>
        internal static void Raise(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public static class Random
    {
        /// <summary>
        /// The generator has a fixed seed of 1, so every run draws the same numbers, unlike the
        /// engine, which seeds its generator differently at startup. Its value also lies in [0, 1)
        /// here, while the engine's Random.value can also return 1.
        /// </summary>
        private static readonly System.Random rng = new System.Random(1);

        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public enum EventType
    {
        Repaint = 7
    }

    public class Event
    {
        public EventType type;

        /// <summary>
        /// Event.current always holds an event here, never null, whereas the engine gives an event
        /// only while OnGUI is running.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
    }

    public static class JsonUtility
    {
        // Only fields, as the engine: public or [SerializeField], not readonly or [NonSerialized]; no properties.
        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) => Fields(type).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldResolver() };

        private static IEnumerable<FieldInfo> Fields(Type type) => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)));

        public static string ToJson(object obj, bool prettyPrint)
        {
            var sw = new StringWriter();
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                if (obj != null) JsonSerializer.Create(settings).Serialize(w, obj);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json)
        {
            // A null or empty string gives default(T) here, unlike the engine's JsonUtility, which
            // throws on empty input.
            if (string.IsNullOrEmpty(json)) return default(T);
            T o = JsonConvert.DeserializeObject<T>(json, settings);
            FillNulls(o, 0);
            return o;
        }

        // The engine leaves no serialized string, list, array or serializable class field null after reading.
        private static void FillNulls(object o, int depth)
        {
            if (o == null || depth > 7 || o is Object || o is string || o.GetType().IsPrimitive) return;
            if (o is IList list)
            {
                foreach (object item in list) FillNulls(item, depth + 1);
                return;
            }
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                Type t = f.FieldType;
                object v = f.GetValue(o);
                if (v == null)
                {
                    v = t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0)
                        : t.IsClass && !typeof(Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : null;
                    if (v != null) f.SetValue(o, v);
                }
                if (!t.IsValueType) FillNulls(v, depth + 1);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
