using Newtonsoft.Json.Linq;
using System;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    /// <summary>
    /// The kind of query a configuration source runs. No kind is named by any caller yet.
    /// </summary>
    public enum QueryType
    {
    }

    /// <summary>
    /// The global source that IPullConfig implementers query for configuration data. Results
    /// arrive through the callback, and every subscription is tagged with the caller's
    /// identifier so UnsubscribeFromConfig can remove them together. Null while no source is
    /// present.
    /// </summary>
    public interface IConfigurationSource
    {
        static IConfigurationSource Instance { get; set; }

        void Query(string queryName, QueryType type, object parameters, Action<JToken> callback, string identifier);

        void QueryDirect(string queryName, string queryString, QueryType type, Action<JToken> callback, string identifier);

        void UnsubscribeFromConfig(string identifier);
    }
}
