/*
 * Holds one behavior parameter as its label, type name and JSON, plus a spark guid marker and the
 * in-memory parameter.
 */
using Newtonsoft.Json;

using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modals.Retargeting.DataStructures
{
    public class SerializedContainedParam
    {
        public string Label;
        public string Type;
        public string Json;
        public string PlaceholderMarker;

        [JsonIgnore]
        public Param Target;
    }
}
