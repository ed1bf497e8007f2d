using Newtonsoft.Json.Linq;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    /// <summary>
    /// A spark that takes settings handed to it as JSON.
    /// </summary>
    public interface IReceiveConfig
    {
        void Configure(JObject config);
    }
}
