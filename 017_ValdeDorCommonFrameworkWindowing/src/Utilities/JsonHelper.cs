/*
 * Thin Newtonsoft.Json wrappers that both use TypeNameHandling.Auto. With that setting, type names
 * are written wherever the runtime type differs from the declared type, and they are read back on
 * deserialize, so polymorphic members round-trip. ToJson writes indented JSON and lets exceptions
 * propagate. FromJson logs any exception to the Unity console and returns default(T), which is
 * null for reference types.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Utilities
{
    public static class JsonHelper
    {
        public static T FromJson<T>(string json)
        {
            try
            {
                ITraceWriter traceWriter = new MemoryTraceWriter();
                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    TraceWriter = traceWriter,
                    TypeNameHandling = TypeNameHandling.Auto
                });
            }
            catch(System.Exception e)
            {
                Debug.LogException(e);
                return default(T);
            }
        }

        public static string ToJson<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize
            });
        }
    }
}
