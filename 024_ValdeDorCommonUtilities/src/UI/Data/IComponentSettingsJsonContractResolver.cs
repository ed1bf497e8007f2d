/*
 * Sets up Newtonsoft.Json so settings objects are written by their fields and read back only into
 * permitted types. DefaultSettings joins the pieces: the resolver keeps properties out of the
 * output, and TypeNameHandling.All records every object's type name, which the nested binder
 * checks on each read before the type is created.
 */
using ValdeDor.Common.Utilities.UI.Data;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Reflection;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Newtonsoft JSON serializer, specified to ignore properties, except those of RectOffset and
    /// LayerMask, which hold their values only in properties.<para/>
    /// Saves memory by not including non-existent fields within an <see cref="IComponentSettings"/> object during a JSON deserialization process.
    /// </summary>
    public class IComponentSettingsJsonContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Shared settings for both writing and reading; ReferenceLoopHandling.Ignore skips a
        /// reference that loops back to an object already being written instead of throwing.
        /// </summary>
        new public static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings()
        {
            ContractResolver = new IComponentSettingsJsonContractResolver(),
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            TypeNameHandling = TypeNameHandling.All,
            SerializationBinder = new SettingsSerializationBinder(),
        };

        private sealed class SettingsSerializationBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// The named type is resolved first and rejected before any instance exists, so one
            /// disallowed $type aborts the whole read with a JsonSerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (!IsAllowed(type))
                    throw new JsonSerializationException($"Type '{typeName}' is not permitted in settings data.");
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their element type, and generics by their definition plus
                // every argument, recursively: List<string[]> passes via
                // System.Collections.Generic and string, while List<Uri> fails on Uri.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                {
                    var def = type.GetGenericTypeDefinition();
                    bool defOk = def.IsValueType || def.Namespace == "System.Collections.Generic"
                        || (def.Namespace != null && def.Namespace.StartsWith("ValdeDor"));
                    return defOk && type.GetGenericArguments().All(IsAllowed);
                }
                // RectOffset is the type of FlowLayoutGroupSettings' obsolete padding in older data.
                return type.IsPrimitive || type.IsEnum || type.IsValueType || type == typeof(string)
                    || type == typeof(UnityEngine.RectOffset)
                    || (type.Namespace != null && type.Namespace.StartsWith("ValdeDor"));
            }
        }

        protected override JsonProperty CreateProperty(
            MemberInfo member,
            MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);

            // Properties not declared on RectOffset or LayerMask still get a contract but are
            // never written, so the output carries only fields.
            if (member.MemberType == MemberTypes.Property && member.DeclaringType != typeof(UnityEngine.RectOffset)
                && member.DeclaringType != typeof(UnityEngine.LayerMask))
            {
                prop.ShouldSerialize = _ => false;
            }

            return prop;
        }
    }
}
