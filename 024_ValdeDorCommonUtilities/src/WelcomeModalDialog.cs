/*
 * Shows a welcome dialog unless the player chose not to see it again. Start hides it when the
 * saved flag is 1. OnDisable saves the toggle state every time the dialog is disabled, including
 * when Start hides it.
 */
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities
{
    public class WelcomeModalDialog : ModalDialog
    {
        [SerializeField]
        private Toggle DoNotShowAgainToggle;

        private const string DoNotShowWelcomePlayerPref = "DoNotShowWelcomePref";

        private void Start()
        {
            // GetInt returns 0 for a missing key, so the dialog shows on first run.
            if (PlayerPrefs.GetInt(DoNotShowWelcomePlayerPref) != 1)
            {
                return;
            }

            //
            // Setting the Toggle state without triggering any listeners of creating infinite loops.
            //
            if (DoNotShowAgainToggle)
            {
                DoNotShowAgainToggle.SetIsOnWithoutNotify(true);
            }

            // Deactivating triggers OnDisable, which saves 1 again when the toggle is present.
            gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            if ( DoNotShowAgainToggle != null )
            {
                PlayerPrefs.SetInt(DoNotShowWelcomePlayerPref, DoNotShowAgainToggle.isOn ? 1 : 0);
            }
        }
    }
}
