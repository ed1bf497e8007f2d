using System;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// A named, typed value of a spark that the inspector edits and the spark JSON saves.
    /// </summary>
    public interface ITrait : IValueWrapper, ILabel
    {
        Guid Guid { get; }
        bool IsVisible { get; set; }

        string ToJson();
        void FromJson(string json);

        void Destroy();
    }
}
