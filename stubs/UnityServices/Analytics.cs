// Stand-in for Unity Analytics (Unity.Services.Analytics and UnityEngine.Analytics): events are written
// to the log instead of being sent.
using System.Collections.Generic;
using System.Linq;
using Unity.Services.Core;

namespace Unity.Services.Analytics
{
    public interface IAnalyticsService
    {
        void StartDataCollection();
        void CustomData(string eventName, IDictionary<string, object> eventParams);
        void Flush();
    }

    public static class AnalyticsService
    {
        public static IAnalyticsService Instance { get; } = new LogAnalyticsService();

        private sealed class LogAnalyticsService : IAnalyticsService
        {
            public void StartDataCollection()
            {
                UnityEngine.Debug.Log($"[Analytics] Data collection started for user '{UnityServices.ExternalUserId}'.");
            }

            public void CustomData(string eventName, IDictionary<string, object> eventParams)
            {
                UnityEngine.Analytics.Analytics.CustomEvent(eventName, eventParams);
            }

            public void Flush()
            {
                UnityEngine.Debug.Log("[Analytics] Flush.");
            }
        }
    }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult
    {
        Ok
    }

    public static class Analytics
    {
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            string data = eventData == null ? string.Empty : string.Join(", ", eventData.Select(pair => pair.Key + "=" + pair.Value));
            Debug.Log($"[Analytics] Event '{customEventName}' {{{data}}}");
            // Always Ok in this stub, while Unity's call can return other AnalyticsResult values,
            // such as NotInitialized or TooManyItems, when an event is refused.
            return AnalyticsResult.Ok;
        }
    }
}
