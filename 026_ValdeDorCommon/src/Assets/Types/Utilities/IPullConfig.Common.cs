/*
 * Contract for objects that fetch configuration data and manage their query subscriptions. The
 * default methods forward to the shared IConfigurationSource instance and tag each call with the
 * implementer's Identifier. When no source exists they log a warning and do nothing. Any exception
 * from the source is logged rather than thrown to the caller.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public interface IPullConfig
    {
        /// <summary>
        /// Key under which this object's queries are registered, and which UnsubscribeAll uses to
        /// drop them together.
        /// </summary>
        string Identifier { get; }

        void PullData();

        [Obsolete("Please use QueryDirect and supply the query for any querying purposes.")]
        public void Query(string queryName, QueryType type, object parameters, Action<JToken> callback)
        {
            try
            {
                if (IConfigurationSource.Instance != null)
                {
                    IConfigurationSource.Instance.Query(queryName, type, parameters, callback, Identifier);
                }
                else
                {
                    Debug.LogWarning("No data will be updated for subscriptions as there is no IConfigurationSource available.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        
        /// <summary>
        /// When no source exists, the callback is never handed on, so it never runs for this call.
        /// </summary>
        public void QueryDirect(string queryName, string queryString, QueryType type, Action<JToken> callback)
        {
            try
            {
                if (IConfigurationSource.Instance != null)
                {
                    IConfigurationSource.Instance.QueryDirect(queryName, queryString, type, callback, Identifier);
                }
                else
                {
                    Debug.LogWarning("No data will be updated for subscriptions as there is no IConfigurationSource available.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Removes every subscription registered at the source under this object's Identifier.
        /// </summary>
        public void UnsubscribeAll()
        {
            try
            {
                if (IConfigurationSource.Instance != null)
                {
                    IConfigurationSource.Instance.UnsubscribeFromConfig(Identifier);
                }
                else
                {
                    Debug.LogWarning("No data will be updated for subscriptions as there is no IConfigurationSource available.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
