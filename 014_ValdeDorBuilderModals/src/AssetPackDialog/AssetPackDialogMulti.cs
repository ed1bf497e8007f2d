/*
 * Builds one toggle row per asset pack reported by NetworkManagerAssetPack and downloads the
 * ticked packs in parallel. ProcessAssetPacks restarts a coroutine that clears the old rows and
 * waits for the pack list. It then instantiates one row per pack from the hidden template and
 * keeps each row's fill image and toggle in _assets. The launch button then runs Download, which
 * starts one ProcessAssetPack coroutine per ticked row and counts them. Each finished pack
 * decrements the counter through OnDownloadCompleteSingle, and the last one calls
 * OnDownloadCompleteMulti.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modals.AssetPackDialog
{
    public abstract class AssetPackDialogMulti : AssetPackDialogSingle
    {
        #region Editor

        [Header("Assets")]

        [SerializeField] private Transform _assetParent;
        [SerializeField] private GameObject _assetPrefab;

        [SerializeField] private Button _launchButton;
        [SerializeField] private Transform _launchParent;

        [SerializeField] protected GameObject _assetContainer;

        [Space]
        [Header("Optional")]

        [SerializeField] protected TMP_Text _errorMessageLabel;

        #endregion

        /// <summary>
        /// Number of pack coroutines still running in the current batch; Download sets it and each
        /// pack decrements it once.
        /// </summary>
        private int _downloadCounter;

        private Coroutine _processAssetPacksCoroutine;

        protected abstract void OnDownloadCompleteMulti();

        protected override void OnAwake()
        {
            // The template and the list container stay hidden until the first rebuild finishes.
            _assetPrefab.SetActive(false);
            _assetContainer.gameObject.SetActive(false);
        }

        protected override void OnStart()
        {
            ProcessAssetPacks();
        }

        protected void ProcessAssetPacks()
        {
            // An unfinished rebuild is stopped so that two coroutines never clear and fill _assets
            // and the rows at the same time.
            if (_processAssetPacksCoroutine != null)
            {
                StopCoroutine(_processAssetPacksCoroutine);
            }

            _processAssetPacksCoroutine = StartCoroutine(ProcessAssetPacksCoroutine());
        }

        private IEnumerator ProcessAssetPacksCoroutine()
        {
            if (_errorMessageLabel != null)
            {
                _errorMessageLabel.text = string.Empty;
            }

            var timeStart = Time.time;

            _assets.Clear();
            // Destroy is deferred to the end of the frame, so removing children while enumerating
            // the parent does not disturb the loop. The template is skipped so it can still be
            // instantiated.
            foreach (Transform children in _assetParent)
            {
                if (children == _assetParent.transform || children == _assetPrefab.transform)
                {
                    continue;
                }

                Destroy(children.gameObject);
            }

            var succeeded = false;
            string[] assetPacks = null;

            // The callback may fire later, so the coroutine polls every frame until assetPacks is
            // set.
            NetworkManagerAssetPack.Instance.ListPacks(result =>
            {
                succeeded = result.isValid;
                assetPacks = result.names;
            });

            while (assetPacks == null)
            {
                yield return null;
            }

            // On failure the first entry is read as the error text, and the list is emptied so no
            // rows are built.
            if (!succeeded && _errorMessageLabel != null)
            {
                var error = assetPacks.Length > 0 ? assetPacks[0] : "An unknown error occurred.";
                _errorMessageLabel.text = error;
                assetPacks = System.Array.Empty<string>();
            }

            foreach (var assetPack in assetPacks)
            {
                string fileVersion;
                try
                {
                    // A name whose version file would resolve outside the Version folder throws
                    // here and gets no row.
                    fileVersion = GetFileVersion(assetPack);
                }
                catch (System.ArgumentException exception)
                {
                    Debug.LogWarning($"Skipped asset pack: {assetPack}, {exception.Message}");
                    continue;
                }

                var gameObject = Instantiate(_assetPrefab, _assetParent);
                gameObject.SetActive(true);
                var image = gameObject.transform.Find("Fill Bar/Fill").GetComponent<Image>();
                image.fillAmount = 0;

                var toggle = gameObject.transform.Find("Toggle").GetComponent<Toggle>();
                // A pack with a version file is shown as installed: ticked and locked. It is
                // therefore part of every later download and gets checked for updates.
                toggle.isOn = File.Exists(fileVersion);
                toggle.interactable = !toggle.isOn;

                var text = gameObject.transform.Find("Toggle/Label").GetComponent<TMP_Text>();
                text.text = assetPack;

                var data = new AssetData
                {
                    name = assetPack,
                    image = image,
                    toggle = toggle,
                };

                _assets.Add(data);
            }

            // The connect message stays up for at least one second, counted from the start of this
            // rebuild.
            yield return MessageHide(timeStart);

            // Moves the launch row below the freshly created pack rows.
            _launchParent.SetAsLastSibling();
            // Listeners are cleared first so repeated rebuilds do not stack Download handlers.
            _launchButton.onClick.RemoveAllListeners();
            _launchButton.onClick.AddListener(Download);
            _assetContainer.gameObject.SetActive(true);

            _processAssetPacksCoroutine = null;
        }

        private void Download()
        {
            // With nothing ticked, completion is reported at once and the button stays enabled.
            _downloadCounter = _assets.Count(x => x.toggle.isOn);
            if (_downloadCounter == 0)
            {
                OnDownloadCompleteMulti();
                return;
            }

            // The button stays disabled until the last pack finishes; OnDownloadCompleteSingle
            // turns it back on.
            _launchButton.interactable = false;

            var assets = _assets.Where(asset => asset.toggle.isOn);
            foreach (var asset in assets)
            {
                StartCoroutine(ProcessAssetPack(asset));
            }
        }

        protected override void OnDownloadCompleteSingle()
        {
            // Each ProcessAssetPack reports exactly once. With three ticked packs the counter goes
            // 3, 2, 1, 0, and only the last report completes the batch.
            _downloadCounter--;

            if (_downloadCounter == 0)
            {
                OnDownloadCompleteMulti();
                _launchButton.interactable = true;
            }
        }

        /// <summary>
        /// Rows of the current list in display order, rebuilt on every ProcessAssetPacks.
        /// </summary>
        private readonly List<AssetData> _assets = new List<AssetData>();
    }
}
