/*
 * Shows the application's version string in the attached TMP text on start.
 */
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    [RequireComponent(typeof(TMP_Text))]
    public class VersionNumber : MonoBehaviour
    {
        void Start()
        {
            gameObject.GetComponent<TMP_Text>().text = Application.version;
        }
    }
}
