/*
 * Base for buttons that act on a Browser: on wake it sets the starting folder to the user's
 * profile and caches the Button. It disables the button when the running version is Lite, and
 * appends a note to a TooltipTrigger if one is present.
 */
using System;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Constants = ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Framework.Browsers
{
	[RequireComponent(typeof(Button))]
	public abstract class AssetBrowserButton : MonoBehaviour
	{
		[SerializeField] protected Browser _browser;

		/// <summary>
		/// Stored without a leading dot; subclasses resolve it through FileExtensions.TryGetKind.
		/// </summary>
		[SerializeField] protected string _fileExt = Constants.FileExtensions.Spark.TrimStart('.');

		protected string _lastPath;
		protected Button button;

		protected virtual void Awake()
		{
			_lastPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

			if (button == null)
			{
				button = GetComponent<Button>();
			}

			if (Singleton<StateData>.Instance.CurrentVersion == Constants.SystemVersion.Lite)
			{
				button.interactable = false;

				if (!GetComponent<TooltipTrigger>())
				{
					return;
				}

				GetComponent<TooltipTrigger>().text += "\nBonfire Pro Only";
			}
			else
			{
				button.interactable = true;
			}
		}
	}
}
