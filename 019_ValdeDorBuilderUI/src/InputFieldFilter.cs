/*
 * Strips every character outside an allowed set from a TextMeshPro input field on each edit,
 * optionally converting to uppercase first.
 */
using TMPro;
using UnityEngine;


namespace ValdeDor.Builder.UI
{
    public class InputFieldFilter : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Force uppercase characters in the input field.")]
        private bool _forceUppercase;


        [SerializeField]

        private string _allowedCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        private TMP_InputField _inputField;

        private void Awake()
        {
            if (TryGetComponent(out _inputField))
            {
                _inputField.onValueChanged.AddListener(FilterInput);
            }
        }

        /// <summary>
        /// With uppercase forced, "ab-1" becomes "AB1". Without it the result is "1", because the
        /// default set has no lowercase letters.
        /// </summary>
        private void FilterInput(string input)
        {
            string filteredInput = string.Empty;
            foreach (char c in input)
            {
                char charToCheck = c;
                if (_forceUppercase)
                {
                    charToCheck = char.ToUpper(c);
                }
                if (_allowedCharacters.Contains(charToCheck))
                {
                    filteredInput += charToCheck;
                }
            }

            // Writing the text back without notify keeps the change from firing onValueChanged and
            // calling this method again.
            _inputField.SetTextWithoutNotify(filteredInput);
        }
    }
}
