/*
 * Stores the CreateCasBackedSparks flag in PlayerPrefs as an int. It also binds a settings Toggle
 * to that flag, and shows the toggle's row only while StateData reports advanced mode, following
 * changes through OnAdvancedModeChanged.
 */
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Settings
{
    public static class SparkCreationSettings
    {
        private const string CREATE_CAS_BACKED_SPARKS_KEY = "Builder.CreateCasBackedSparks";

        public static bool CreateCasBackedSparks
        {
            // A missing key reads as 1, so the flag is on by default; any non-zero stored value
            // counts as true.
            get => PlayerPrefs.GetInt(CREATE_CAS_BACKED_SPARKS_KEY, 1) != 0;
            set
            {
                PlayerPrefs.SetInt(CREATE_CAS_BACKED_SPARKS_KEY, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }

    public sealed class SparkCreationSettingsController : MonoBehaviour
    {
        [SerializeField] private GameObject _casSettingsRow;
        [SerializeField] private Toggle _toggle;

        private void OnEnable()
        {
            if (_casSettingsRow == null || _toggle == null)
            {
                Debug.LogError("Spark creation settings references are missing.", this);
                return;
            }

            // Sets the toggle without firing onValueChanged, so syncing from prefs does not write
            // the value straight back.
            _toggle.SetIsOnWithoutNotify(SparkCreationSettings.CreateCasBackedSparks);
            _casSettingsRow.SetActive(StateData.Instance.AdvancedModeEnabled);

            // Handlers are added on each enable and removed in OnDisable, so repeated enable
            // cycles keep one subscription at a time.
            _toggle.onValueChanged.AddListener(OnToggleValueChanged);
            StateData.Instance.OnAdvancedModeChanged += OnAdvancedModeChanged;
        }

        private void OnDisable()
        {
            if (_toggle != null)
            {
                _toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            }

            // Removing a handler that was never added, as after the early return in OnEnable, does
            // nothing.
            StateData.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;
        }

        private void OnToggleValueChanged(bool value)
        {
            SparkCreationSettings.CreateCasBackedSparks = value;
        }

        private void OnAdvancedModeChanged(object sender, bool value)
        {
            if (_casSettingsRow != null)
            {
                _casSettingsRow.SetActive(value);
            }
        }
    }
}
