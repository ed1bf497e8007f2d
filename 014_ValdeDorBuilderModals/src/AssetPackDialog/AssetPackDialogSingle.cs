/*
 * Downloads and installs one asset pack, and runs the connect message shown while pack data loads.
 * ProcessAssetPack compares the date in the local version file under persistentDataPath/Version
 * with the date NetworkManagerAssetPack reports. When the remote date is newer, it downloads the
 * zip to the Download folder, extracts it, copies every file into persistentDataPath and then
 * writes the new date. Every exit of that coroutine calls OnDownloadCompleteSingle once, which a
 * subclass uses to count finished packs. Awake and Start call the subclass hooks first, then set
 * up the message; MessageShow turns it into an error display after five seconds.
 */
using System;
using System.Collections;
using System.IO;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modals.AssetPackDialog
{
    public abstract class AssetPackDialogSingle : MonoBehaviour
    {
        #region Data

        /// <summary>
        /// Each coroutine gets its own copy of this struct, but image and toggle are references, so
        /// progress written through a copy shows on the row it came from.
        /// </summary>
        protected struct AssetData
        {
            public string name;
            public Image image;
            public Toggle toggle;
        }

        #endregion

        #region Editor

        [Header("Connection")]

        [SerializeField] private GameObject _connectError;
        [SerializeField] private RectTransform _connectMessage;
        [SerializeField] private GameObject _connectParent;

        #endregion

        protected abstract void OnAwake();
        protected abstract void OnStart();
        protected abstract void OnDownloadCompleteSingle();

        /// <summary>
        /// The message's inspector offsets, saved so MessageShow can restore them after Awake
        /// flattens them.
        /// </summary>
        private Vector2 _lastOffsetMin;
        private Vector2 _lastOffsetMax;

        private static string PathRoot => Application.persistentDataPath;
        private static string PathDownload => Path.Combine(PathRoot, "Download");
        private static string PathVersion => Path.Combine(PathRoot, "Version");

        protected void Awake()
        {
            // Subclass setup runs before the connect panel is touched.
            OnAwake();

            _connectParent.SetActive(true);
            _connectError.SetActive(false);
            _lastOffsetMin = _connectMessage.offsetMin;
            _lastOffsetMax = _connectMessage.offsetMax;
            // Zeroing the vertical offsets makes the message fill its anchors vertically until
            // MessageShow puts the saved offsets back.
            _connectMessage.offsetMin = new Vector2(_connectMessage.offsetMin.x, 0);
            _connectMessage.offsetMax = new Vector2(_connectMessage.offsetMax.x, 0);
        }

        protected void Start()
        {
            // OnStart runs before MessageShow starts, so a subclass rebuild is already under way
            // when the five-second wait begins.
            OnStart();
            StartCoroutine(MessageShow());
        }

        protected IEnumerator ProcessAssetPack(AssetData data)
        {
            var timeStart = Time.time;
            string fileDownload = null;
            string fileVersion = null;
            string pathError = null;

            // Both paths are checked before any folder is created. A name that escapes its folder
            // ends the pack with a warning, and completion is still reported.
            try
            {
                fileDownload = GetFileDownload(data.name);
                fileVersion = GetFileVersion(data.name);
            }
            catch (ArgumentException exception)
            {
                pathError = exception.Message;
            }

            if (pathError != null)
            {
                Debug.LogWarning($"Failed to process asset pack: {data.name}, {pathError}");
                OnDownloadCompleteSingle();
                yield break;
            }

            // CreateDirectory does nothing when the folder already exists, so these calls can run
            // every time.
            Directory.CreateDirectory(PathDownload);
            Directory.CreateDirectory(PathVersion);

            var dateTimeOld = default(DateTime);
            var dateTimeNew = default(DateTime);
            var hasDataOld = false;
            var hasDataNew = false;

            // Each callback sets its own flag, and the wait below continues only when both the
            // local and the remote date are known. A missing or unreadable version file yields
            // default(DateTime).
            GetDateTimeOld(data.name, tmp =>
            {
                dateTimeOld = tmp;
                hasDataOld = true;
            });

            GetDateTimeNew(data.name, tmp =>
            {
                dateTimeNew = tmp;
                hasDataNew = true;
            });

            yield return new WaitUntil(() => hasDataOld && hasDataNew);

            // Started by name; it hides the connect panel no sooner than one second after this
            // pack began.
            StartCoroutine(nameof(MessageHide), timeStart);

            // Any real remote date is later than default(DateTime), so a pack without a version
            // file is always downloaded. An equal or older remote date leaves the pack as it is.
            if (dateTimeNew > dateTimeOld)
            {
                var error = string.Empty;
                var isSuccess = false;
                var isComplete = false;

                // Removes any earlier zip of this pack before downloading a new one.
                File.Delete(fileDownload);

                NetworkManagerAssetPack.Instance.Download(data.name, fileDownload, status =>
                {
                    data.image.fillAmount = status;
                }, result =>
                {
                    error = result.message;
                    isSuccess = result.isValid;
                    isComplete = true;
                });

                yield return new WaitUntil(() => isComplete);

                if (isSuccess)
                {
                    string folderZipExtract;
                    string extractError = null;

                    try
                    {
                        var zipReader = new ZipReader(fileDownload);
                        zipReader.Extract(out folderZipExtract, null);

                        // file.Replace strips the extract folder from each path, and TrimStart
                        // removes the leading separator, because Path.Combine would otherwise
                        // return the rooted second part unchanged. For example, folderZipExtract
                        // /t/x and file /t/x/Sparks/a.json give Sparks/a.json. That file is copied
                        // to persistentDataPath/Sparks/a.json, replacing any existing file.
                        foreach (var file in Directory.EnumerateFiles(folderZipExtract, "*.*", SearchOption.AllDirectories))
                        {
                            var fileRelative = file.Replace(folderZipExtract, "");
                            var fileDestination = Path.Combine(PathRoot, fileRelative.TrimStart(Path.DirectorySeparatorChar));

                            Directory.CreateDirectory(Path.GetDirectoryName(fileDestination));
                            File.Copy(file, fileDestination, true);
                        }

                        // Cleanup.

                        Directory.Delete(folderZipExtract, true);
                        File.Delete(fileDownload);
                    }
                    catch (Exception exception)
                    {
                        extractError = exception.Message;
                    }

                    // A failed extraction writes no version file, so the next check downloads the
                    // pack again.
                    if (extractError != null)
                    {
                        Debug.LogWarning($"Failed to extract asset pack: {data.name}, {extractError}");
                        OnDownloadCompleteSingle();
                        yield break;
                    }

                    // The date is stored only after all files are copied; GetDateTimeOld parses
                    // this text at the next check.
                    var dataText = dateTimeNew.ToString();
                    var taskWrite = File.WriteAllTextAsync(fileVersion, dataText);

                    // The coroutine yields until the write task completes instead of blocking the
                    // main thread.
                    yield return new WaitUntil(() => taskWrite.IsCompleted);

                    Debug.Log($"Updated asset pack: {data.name}");
                }
                else
                {
                    // A failed download also leaves the version file untouched and still reaches
                    // the completion call below.
                    Debug.LogWarning($"Failed to download asset pack: {data.name}, {error}");
                }
            }
            else
            {
                // The bar is filled to show the pack is current even though nothing was fetched.
                data.image.fillAmount = 1;
                Debug.Log($"No update required for asset pack: {data.name}");
            }

            OnDownloadCompleteSingle();
        }

        protected IEnumerator MessageHide(float timeStart)
        {
            // The panel stays up for at least one second. If 0.3 s passed since timeStart, the
            // wait is 0.7 s; after 2 s the clamp gives 0 and the panel hides at once.
            var timeDuration = Time.time - timeStart;
            var timeDelay = Mathf.Clamp(1 - timeDuration, 0, 1);

            yield return new WaitForSeconds(timeDelay);

            _connectParent.SetActive(false);
        }

        protected IEnumerator MessageShow()
        {
            // After five seconds the error display is shown and the message returns to its
            // inspector offsets.
            yield return new WaitForSeconds(5);

            _connectError.SetActive(true);
            _connectMessage.offsetMin = _lastOffsetMin;
            _connectMessage.offsetMax = _lastOffsetMax;
        }

        private void GetDateTimeOld(string name, Action<DateTime> callback)
        {
            // Reads the stored date synchronously, so the callback runs before this method
            // returns. An unparsable or missing file gives default(DateTime).
            var file = GetFileVersion(name);

            if (File.Exists(file))
            {
                var text = File.ReadAllText(file);

                if (DateTime.TryParse(text, out var dateTime))
                {
                    callback?.Invoke(dateTime);
                    return;
                }

                callback?.Invoke(default);
            }
            else
            {
                Debug.Log($"Failed to locate version file: {name}");
                callback?.Invoke(default);
            }
        }

        private void GetDateTimeNew(string name, Action<DateTime> callback)
        {
            // The remote date arrives through the NetworkManagerAssetPack callback.
            NetworkManagerAssetPack.Instance.GetVersion(name, result =>
            {
                callback?.Invoke(result.version);
            });
        }

        private string GetFileDownload(string name)
        {
            return GetPathInFolder(PathDownload, $"{name}.zip");
        }

        protected string GetFileVersion(string name)
        {
            return GetPathInFolder(PathVersion, $"{name}.txt");
        }

        private static string GetPathInFolder(string folder, string fileName)
        {
            // The trailing separator stops a sibling folder that shares the prefix from passing.
            // With folder .../Version, a path resolving to .../Version2/a.txt does not start with
            // .../Version/ and is rejected. So is a name like ../x, which resolves to
            // persistentDataPath/x.txt.
            var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var pathFull = Path.GetFullPath(Path.Combine(folder, fileName));

            if (!pathFull.StartsWith(folderFull, StringComparison.Ordinal))
            {
                throw new ArgumentException($"Asset pack file name '{fileName}' resolves outside of '{folder}'.");
            }

            return pathFull;
        }
    }
}
