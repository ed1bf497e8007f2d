/*
 * Shows a label and a value in two text fields; Setup writes both and the getters read back
 * whatever text the fields currently hold.
 */
using TMPro;

using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
	public class LabeledValue : MonoBehaviour
	{
		#region Fields
		[SerializeField] private TMP_Text label;
		[SerializeField] private TMP_Text value;
		#endregion Fields

		#region Public Methods
		public string GetLabel()
		{
			return label.text;
		}

		public string GetValue()
		{
			return value.text;
		}

		public void Setup(string labelKey, string labelValue)
		{
			label.text = labelKey;
			value.text = labelValue;
		}
		#endregion Public Methods
	}
}
