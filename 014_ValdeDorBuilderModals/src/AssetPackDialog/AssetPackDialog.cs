/*
 * Shows an asset pack dialog that adds two things to the download list built by its base classes:
 * a reset of built-in assets, and a reload of the pack list whenever the asset domain dropdown
 * changes. OnStart wires the dropdown event and the reset button, then extends the folder list
 * handed to the purge. It calls the base start last, so the pack list is built after this wiring.
 * A confirmed reset awaits PurgeCacheUtils.PurgeCache with that folder list and then rebuilds the
 * pack rows.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Manager.Login;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;

namespace ValdeDor.Builder.Modals.AssetPackDialog
{
    public class AssetPackDialog : AssetPackDialogMulti
    {
        private const string MY_SPARKS = "My Sparks";
        private const string MY_MAPS = "My Maps";

        [SerializeField] private ModalDialog _modalDialog;

        [SerializeField] private AssetsDomainConfig _assetDomainDropdown;

        [SerializeField] private Button _resetButton;
        private bool _isResettingAssets;

        [SerializeField, Tooltip("Folders excluded from the purge. Note: My Sparks, My Maps, and Layouts are already excluded.")]
        private List<string> additionalSafeFolders;

        /// <summary>
        /// Nothing extra happens when a batch finishes; the base class re-enables its launch button
        /// on its own.
        /// </summary>
        protected override void OnDownloadCompleteMulti() { return; }

        protected override void OnStart()
        {
            // When no ModalDialog was assigned in the inspector, the nearest one up the hierarchy
            // is used.
            if (_modalDialog == null)
            {
                _modalDialog = GetComponentInParent<ModalDialog>();
            }

            if (_assetDomainDropdown)
            {
                _assetDomainDropdown.OnSelectedDataSourceChanged += OnDomainChanged;
            }

            // Full paths for the two user folders, built from the Constants locations, plus the
            // Layouts location as given, are appended to the inspector list. So
            // additionalSafeFolders always carries these three when a reset runs.
            List<string> listFolders = new List<string>()
            {
                Path.GetFullPath(Path.Combine(Constants.FileLocations.Spark, MY_SPARKS)),
                Path.GetFullPath(Path.Combine(Constants.FileLocations.Map, MY_MAPS)),
                Constants.FileLocations.Layouts
            };

            if (additionalSafeFolders == null)
            {
                additionalSafeFolders = listFolders;
            }
            else
            {
                additionalSafeFolders.AddRange(listFolders);
            }

            // The button only opens a confirmation; ResetAssets runs only when Reset is pressed,
            // and Cancel has no handler.
            _resetButton.onClick.AddListener(() =>
            {
                ModalDialogManager.Instance.ShowDialog("Reset Built-In Assets?", "This will reset the built-in Config Sparks, Entity Sparks, and Symbol Sparks folders and remove the example Audio and Music. Content in My Sparks, My Maps, and Layouts will be kept. Installed content packs will be removed.", new()
                {
                    new() { Text = "Reset", OnButtonPressed = ResetAssets },
                    new() { Text = "Cancel" }
                });
            });

            base.OnStart();
        }

        /// <summary>
        /// The selected domain string is not used; any change rebuilds the list from a fresh pack
        /// listing.
        /// </summary>
        private void OnDomainChanged(string dom)
        {
            ProcessAssetPacks();
        }

        private async void ResetAssets()
        {
            // The flag blocks a second reset while the first is still awaiting the purge.
            if (_isResettingAssets)
            {
                return;
            }

            _isResettingAssets = true;
            _resetButton.interactable = false;

            try
            {
                await PurgeCacheUtils.PurgeCache(additionalSafeFolders);
                ProcessAssetPacks();
            }
            finally
            {
                // This runs even when the purge throws, so neither the button nor the flag stays
                // locked.
                _resetButton.interactable = true;
                _isResettingAssets = false;
            }
        }
    }
}
