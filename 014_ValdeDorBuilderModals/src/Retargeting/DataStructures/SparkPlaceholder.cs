/*
 * Records a spark that a subgraph refers to: the marker string used in parameter data, the spark's
 * original name and its type. The empty constructor lets a deserializer create an instance and
 * then fill in the fields.
 */
using System;
using Newtonsoft.Json;

using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modals.Retargeting.DataStructures
{
    public class SparkPlaceholder
    {
        public string PlaceholderMarker;
        public string PlaceholderOriginalName;

        public Type PlaceholderType;

        public SparkPlaceholder() { }

        public SparkPlaceholder(string placeholderMarker, string placeholderOriginalName, Type placeholderType)
        {
            PlaceholderMarker = placeholderMarker;
            PlaceholderOriginalName = placeholderOriginalName;
            PlaceholderType = placeholderType;
        }
    }
}
