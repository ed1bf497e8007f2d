/*
 * Fetches the help panel's entries from the server through a singleton component. Instance creates
 * a persistent GameObject on first use, and GetHelpData starts a coroutine that posts the auth
 * token. The reply reaches the callback with its data array never null.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Client of the support routes ({URL}/Utilities/v2.4/Support/*.php): the help panel's cards.
    /// </summary>
    public class NetworkManagerSupport : NetworkManager
    {
        [Serializable]
        public class HelpDatum
        {
            public string title = string.Empty;
            public string linkImg = string.Empty;
            public string linkVid = string.Empty;
            public string content = string.Empty;
        }

        public class HelpData : Data
        {
            public HelpDatum[] data = Array.Empty<HelpDatum>();
        }

        private static NetworkManagerSupport s_self;

        protected override string SubPath => "Support";

        public static NetworkManagerSupport Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed component as null, so a
                // new one is made once the old one has been destroyed.
                if (s_self == null)
                {
                    var obj = new GameObject(nameof(NetworkManagerSupport));

                    s_self = obj.AddComponent<NetworkManagerSupport>();
                    // Keeps the component's GameObject across scene loads.
                    DontDestroyOnLoad(s_self);
                }

                return s_self;
            }
        }

        /// <summary>
        /// The callback always runs; on failure the list is empty.
        /// </summary>
        public void GetHelpData(Action<HelpData> callback) => StartCoroutine(GetHelpDataCoroutine(callback));

        private IEnumerator GetHelpDataCoroutine(Action<HelpData> callback)
        {
            var form = new WWWForm();

            form.AddField("authToken", AuthToken);

            yield return Process<HelpData>(GetURI("GetHelpData"), form, result =>
            {
                if (!result.isValid)
                {
                    Debug.LogWarning($"Help data unavailable: {result.message}");
                }

                // A failed or empty reply still hands the callback an empty array rather than
                // null, so the callback can iterate without checking.
                result.data ??= Array.Empty<HelpDatum>();
                callback?.Invoke(result);
            });
        }
    }
}
