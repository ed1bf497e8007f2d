/*
 * Keeps the chosen asset data source and asset channel in step across two dropdowns, saved player
 * preferences and shared state. On enable it reads the last saved choices from PlayerPrefs, fills
 * each dropdown, and selects either the saved entry or a fallback. Only after that does it attach
 * the change listeners, and on destroy it writes the current choices back. Setting
 * SelectedDataSource pushes the value into NetworkManager.URL and raises
 * OnSelectedDataSourceChanged. Setting SelectedChannelSource parses the text into
 * StateData.AssetModeType and stores it on the StateData singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Manager.Login
{
    public class AssetsDomainConfig : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown dataSourceDropdown;

        /// <summary>
        /// Optional: each public path checks this dropdown for null, and the private
        /// LoadChannelSources overload is reached only through the checked public one.
        /// </summary>
        [Header("Unused in Builder")] [SerializeField]
        private TMP_Dropdown dataChannelDropdown;

        [SerializeField] private Button continueButton;

        /// <summary>
        /// Raised with no arguments when the continue button is clicked.
        /// </summary>
        public Action OnContinuePressed;
        /// <summary>
        /// Raised with the new URL only when SelectedDataSource actually changes, after
        /// NetworkManager.URL has already been updated.
        /// </summary>
        public Action<string> OnSelectedDataSourceChanged;

        private string _selectedDataSource;
        private string _selectedChannelSource;

        public string SelectedDataSource
        {
            get => _selectedDataSource;
            set
            {
                // Equal values return early, so reassigning the same URL neither rewrites
                // NetworkManager.URL nor raises the event.
                if (_selectedDataSource == value) return;
                _selectedDataSource = value;
                NetworkManager.URL = SelectedDataSource;
                OnSelectedDataSourceChanged?.Invoke(value);
            }
        }

        public string SelectedChannelSource
        {
            get => _selectedChannelSource;
            set
            {
                if (_selectedChannelSource == value) return;
                _selectedChannelSource = value;
                // Enum.Parse throws if the text names no AssetModeType member; the channel
                // dropdown's options are built from that enum's own names, so any option chosen
                // there parses.
                Singleton<StateData>.Instance.AssetMode =
                    (StateData.AssetModeType)Enum.Parse(typeof(StateData.AssetModeType), value);
            }
        }

        public void LoadDataSources()
        {
            // GetString returns an empty string when the key is missing; empty URLs are skipped
            // while building options, so it matches nothing and the first-option fallback applies.
            string currentDataSource = PlayerPrefs.GetString("BuilderAssetDataSources");
            LoadDataSources(currentDataSource);
        }

        private void LoadDataSources(string selectedURL)
        {
            var urls = NetworkManager.URLs;

            // With no configured URLs the panel hides itself, but the method keeps going so the
            // dropdown still lists the current NetworkManager.URL as its only option.
            if (urls.Length == 0)
                gameObject.SetActive(false);

            var idxToSelect = -1;
            List<TMP_Dropdown.OptionData> optionDatas = new();

            // Seeds the selection with the current URL; a later match in the loop or the
            // first-option fallback overwrites it.
            SelectedDataSource = NetworkManager.URL;

            if (urls.Length == 0)
            {
                optionDatas.Add(new TMP_Dropdown.OptionData(SelectedDataSource));
                idxToSelect = 0;
            }

            // Empty entries are skipped, so option indices can differ from indices in urls, which
            // is why the match index comes from optionDatas.Count. Example: urls {"a", "", "b"}
            // with saved "b" gives options {a, b} and idxToSelect 1.
            for (var i = 0; i < urls.Length; i++)
            {
                var dataSource = urls[i];
                if (string.IsNullOrEmpty(dataSource))
                    continue;

                optionDatas.Add(new TMP_Dropdown.OptionData(dataSource));

                if (dataSource != selectedURL)
                    continue;

                idxToSelect = optionDatas.Count - 1;
                SelectedDataSource = dataSource;
            }

            // When the saved URL was not found, the first option is selected instead.
            if (idxToSelect == -1 && optionDatas.Count > 0)
            {
                idxToSelect = 0;
                SelectedDataSource = optionDatas[0].text;
            }

            dataSourceDropdown.ClearOptions();
            dataSourceDropdown.AddOptions(optionDatas);
            // OnEnable attaches the change listener only after this load runs, so this selection
            // does not pass through OnSelectedSourceChanged.
            dataSourceDropdown.value = idxToSelect;
        }

        public void SaveDataSources()
        {
            // Nothing is written when no source is selected, so any value saved earlier stays in
            // place.
            if (string.IsNullOrEmpty(SelectedDataSource)) return;

            string currentDataSource = SelectedDataSource;

            PlayerPrefs.SetString("BuilderAssetDataSources", currentDataSource);
            PlayerPrefs.Save();

            Debug.Log($"[Asset Config] Saved selected source {currentDataSource} to PlayerPref BuilderAssetDataSources");
        }

        public void LoadChannelSources()
        {
            if (dataChannelDropdown == null) return;
            string currentChannelSource = PlayerPrefs.GetString("BuilderAssetChannelSources");
            LoadChannelSources(currentChannelSource);
        }

        private void LoadChannelSources(string selectedChannel)
        {
            // Options are the enum member names in declaration order, so a saved channel is
            // matched by exact, case-sensitive text.
            var options = (StateData.AssetModeType[])Enum.GetValues(typeof(StateData.AssetModeType));

            dataChannelDropdown.ClearOptions();
            dataChannelDropdown.AddOptions(options.Select(e => e.ToString()).ToList());

            if (!string.IsNullOrEmpty(selectedChannel))
            {
                var optionIdx = dataChannelDropdown.options.FindIndex(option => option.text == selectedChannel);

                // An unknown saved name leaves the dropdown on whatever value it already had.
                if (optionIdx >= 0)
                {
                    dataChannelDropdown.value = optionIdx;
                }
            }

            dataChannelDropdown.RefreshShownValue();

            // Reads back the option now shown, so StateData's asset mode is set even when no
            // channel was saved.
            SelectedChannelSource = dataChannelDropdown.options[dataChannelDropdown.value].text;
        }

        private void SaveChannelSources()
        {
            if (dataChannelDropdown == null) return;

            if (string.IsNullOrEmpty(SelectedChannelSource)) return;

            string currentChannelSource = SelectedChannelSource;

            PlayerPrefs.SetString("BuilderAssetChannelSources", currentChannelSource);
            PlayerPrefs.Save();

            Debug.Log($"[Asset Config] Saved selected channel {currentChannelSource} to PlayerPref BuilderAssetChannelSources");
        }

        /// <summary>
        /// Loading runs before listeners are attached, so the selections made while loading skip
        /// the change handlers.
        /// </summary>
        private void OnEnable()
        {
            LoadDataSources();
            LoadChannelSources();

            dataSourceDropdown.onValueChanged.AddListener(OnSelectedSourceChanged);

            if (dataChannelDropdown != null)
            {
                dataChannelDropdown.onValueChanged.AddListener(OnSelectedChannelChanged);
            }

            if (continueButton != null)
            {
                continueButton.onClick.AddListener(OnContinuePressedMethod);
            }
        }

        /// <summary>
        /// Mirrors OnEnable, so each enable and disable cycle adds and removes one listener per
        /// control and re-enabling does not stack duplicate callbacks.
        /// </summary>
        private void OnDisable()
        {
            dataSourceDropdown.onValueChanged.RemoveListener(OnSelectedSourceChanged);

            if (dataChannelDropdown != null)
            {
                dataChannelDropdown.onValueChanged.RemoveListener(OnSelectedChannelChanged);
            }

            if (continueButton != null)
            {
                continueButton.onClick.RemoveListener(OnContinuePressedMethod);
            }
        }

        /// <summary>
        /// Choices are written to PlayerPrefs only here, not on each dropdown change.
        /// </summary>
        private void OnDestroy()
        {
            SaveDataSources();
            SaveChannelSources();
        }

        private void OnSelectedSourceChanged(int index)
        {
            // Ignores an index past the end of the current options list.
            if (index >= dataSourceDropdown.options.Count) return;
            SelectedDataSource = dataSourceDropdown.options[index].text;
        }

        private void OnSelectedChannelChanged(int index)
        {
            if (index >= dataChannelDropdown.options.Count) return;
            SelectedChannelSource = dataChannelDropdown.options[index].text;
        }

        private void OnContinuePressedMethod()
        {
            OnContinuePressed?.Invoke();
        }
    }
}
