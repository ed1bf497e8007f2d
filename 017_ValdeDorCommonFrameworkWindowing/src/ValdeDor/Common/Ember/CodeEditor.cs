using System;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Ember
{
    /// <summary>
    /// The Ember script editor: holds the source text shown in its input field and reports each line
    /// that changed, whether typed or set through source.
    /// </summary>
    public class CodeEditor : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField inputField;

        private string _source = string.Empty;

        /// <summary>
        /// Raised once per changed line with the line's index and its new text (empty for a line
        /// that no longer exists).
        /// </summary>
        public event Action<int, string> OnLineUpdated;

        public string source
        {
            get => _source;
            set
            {
                string text = value ?? string.Empty;
                if (inputField != null)
                {
                    inputField.SetTextWithoutNotify(text);
                }
                SetSource(text);
            }
        }

        private void Awake()
        {
            if (inputField != null)
            {
                inputField.onValueChanged.AddListener(SetSource);
            }
        }

        private void OnDestroy()
        {
            if (inputField != null)
            {
                inputField.onValueChanged.RemoveListener(SetSource);
            }
        }

        private void SetSource(string text)
        {
            string[] oldLines = _source.Split('\n');
            string[] newLines = text.Split('\n');
            _source = text;

            for (int i = 0; i < Math.Max(oldLines.Length, newLines.Length); i++)
            {
                string oldLine = i < oldLines.Length ? oldLines[i] : null;
                string newLine = i < newLines.Length ? newLines[i] : null;
                if (oldLine != newLine)
                {
                    OnLineUpdated?.Invoke(i, newLine ?? string.Empty);
                }
            }
        }
    }
}
