using System;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A named group of sparks: Key is the group's name and Value the members' instance Guids as
    /// strings. ExcludedGuids lists sparks that may not be picked as members (the group itself).
    /// </summary>
    [Serializable]
    public class SparkGroup
    {
        public string Key { get; set; }
        public List<string> Value { get; set; } = new List<string>();
        public List<Guid> ExcludedGuids { get; set; } = new List<Guid>();
    }
}
