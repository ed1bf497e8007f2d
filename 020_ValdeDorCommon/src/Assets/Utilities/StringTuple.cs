using System;

namespace ValdeDor.Common.Assets.Utilities
{
    /// <summary>
    /// One editable key/value pair of strings, as held by key/value list traits. A reference type,
    /// so a list's element can be edited in place.
    /// </summary>
    [Serializable]
    public class StringTuple
    {
        public string Key = string.Empty;
        public string Value = string.Empty;
    }
}
