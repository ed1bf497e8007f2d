using ValdeDor.Common.Utilities.UI.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Reflection;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Newtonsoft JSON serializer, specified to ignore properties.<para/>
    /// Saves memory by not including non-existent fields within an <see cref="IComponentSettings"/> object during a JSON deserialization process.
    /// </summary>
    public class IComponentSettingsJsonContractResolver : DefaultContractResolver
    {
        new public static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings()
        {
            ContractResolver = new IComponentSettingsJsonContractResolver(),
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            TypeNameHandling = TypeNameHandling.All,
        };

        protected override JsonProperty CreateProperty(
            MemberInfo member,
            MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);

            if (member.MemberType == MemberTypes.Property)
            {
                prop.ShouldSerialize = _ => false;
            }

            return prop;
        }
    }
}
