using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Client of the asset-pack routes ({URL}/Utilities/v2.4/AssetPack/*.php): the list of packs,
    /// each pack's zip and its version date.
    /// </summary>
    public class NetworkManagerAssetPack : NetworkManager
    {
        public class ListData : Data
        {
            /// <summary>
            /// The pack names; on failure it holds the error message as its only entry.
            /// </summary>
            public string[] names = Array.Empty<string>();
        }

        public class VersionData : Data
        {
            public DateTime version;
        }

        private class VersionDataRaw : Data
        {
            public string version = string.Empty;
        }

        private class SizeData : Data
        {
            public long size = -1;
        }

        private static NetworkManagerAssetPack s_self;

        protected override string SubPath => "AssetPack";

        public static NetworkManagerAssetPack Instance
        {
            get
            {
                if (s_self == null)
                {
                    var obj = new GameObject(nameof(NetworkManagerAssetPack));

                    s_self = obj.AddComponent<NetworkManagerAssetPack>();
                    DontDestroyOnLoad(s_self);
                }

                return s_self;
            }
        }

        public void ListPacks(Action<ListData> callback) => StartCoroutine(ListPacksCoroutine(callback));

        public void Download(string name, string path, Action<float> onStatus, Action<Data> onComplete) =>
            StartCoroutine(DownloadCoroutine(name, path, onStatus, onComplete));

        public void GetVersion(string name, Action<VersionData> callback) => StartCoroutine(GetVersionCoroutine(name, callback));

        private IEnumerator ListPacksCoroutine(Action<ListData> callback)
        {
            var form = new WWWForm();

            form.AddField("authToken", AuthToken);

            yield return Process<ListData>(GetURI("ListPacks"), form, result =>
            {
                // Callers wait for a non-null list, so a reply without names still yields one.
                if (!result.isValid)
                {
                    result.names = string.IsNullOrEmpty(result.message) ? Array.Empty<string>() : new[] { result.message };
                }

                result.names ??= Array.Empty<string>();
                callback?.Invoke(result);
            });
        }

        private IEnumerator DownloadCoroutine(string name, string path, Action<float> onStatus, Action<Data> onComplete)
        {
            var sizeForm = new WWWForm();

            sizeForm.AddField("authToken", AuthToken);
            sizeForm.AddField("name", name);

            long size = -1;

            yield return Process<SizeData>(GetURI("GetSize"), sizeForm, result => size = result.size);

            var form = new WWWForm();

            form.AddField("authToken", AuthToken);
            form.AddField("name", name);

            // A failed size lookup (-1) would give negative progress, so it is clamped to 1 byte.
            yield return Process<Data>(GetURI("GetFile"), form, Mathf.Max(1, size), path, onStatus, onComplete);
        }

        private IEnumerator GetVersionCoroutine(string name, Action<VersionData> callback)
        {
            var form = new WWWForm();

            form.AddField("authToken", AuthToken);
            form.AddField("name", name);

            yield return Process<VersionDataRaw>(GetURI("GetVersion"), form, result =>
            {
                // An unreadable date stays default(DateTime), the oldest date, so nothing is
                // downloaded because of it.
                var data = new VersionData
                {
                    isValid = result.isValid,
                    message = result.message
                };

                if (DateTime.TryParse(result.version, CultureInfo.InvariantCulture, DateTimeStyles.None, out var version))
                {
                    data.version = version;
                }

                callback?.Invoke(data);
            });
        }
    }
}
