/*
 * Lists every frame-rate mode as a dropdown option, keeping _modeValues in step with the option
 * indices, and applies the chosen mode's frame rate through TargetFPS.Set. The selection is saved
 * by enum name to PlayerPrefs when the application quits and matched against that name at startup;
 * a missing key matches nothing and the default option stays.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
	public class FPSModeDropdown : MonoBehaviour
	{
		#region Fields
		[SerializeField] private TMP_Dropdown Dropdown;
		private List<Constants.FPSModes.FPSModesEnum> _modeValues = new();
		#endregion Fields

		#region Unity Methods
		private void Awake()
		{
			var lastFPSMode = PlayerPrefs.GetString("LastPerformanceMode");
			Dropdown.ClearOptions();
			// The listener is added before the saved index is assigned below, so restoring a saved
			// choice can run OnDropdownChanged and apply it at once.
			Dropdown.onValueChanged.AddListener(OnDropdownChanged);
			var modeValues = System.Enum.GetValues(typeof(Constants.FPSModes.FPSModesEnum));
			for (var i = 0; i < modeValues.Length; i++)
			{
				var fpsMode = (Constants.FPSModes.FPSModesEnum)modeValues.GetValue(i);
				_modeValues.Add(fpsMode);
				// Falls back to the enum name when GetLabel returns null.
				Dropdown.options.Add(new TMP_Dropdown.OptionData(fpsMode.GetLabel() ?? fpsMode.ToString()));
				if (lastFPSMode == fpsMode.ToString())
				{
					Dropdown.value = i;
				}
			}
		}
		private void OnApplicationQuit()
		{
			PlayerPrefs.SetString("LastPerformanceMode", _modeValues[Dropdown.value].ToString());
			PlayerPrefs.Save();
		}
		#endregion Unity Methods
		#region Callbacks
		private void OnDropdownChanged(int dropdownValue)
		{
			if (dropdownValue < 0 || dropdownValue >= _modeValues.Count)
				return;
			var targetFPS = Constants.FPSModes.GetFPSFromMode(_modeValues[dropdownValue]);
			LogUtility.Log($"[Settings] Setting FPS Mode to {_modeValues[dropdownValue]} {targetFPS}");
			TargetFPS.Set(true,targetFPS);
		}
		#endregion Callbacks
	}
}
