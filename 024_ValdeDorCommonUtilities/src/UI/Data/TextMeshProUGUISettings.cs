/*
 * Copies a TextMeshProUGUI's text, font size and auto-size range, color, margin, alignment,
 * overflow, wrapping, weight and style on Save, and writes them back on Load. The font asset
 * itself is not stored, so the target keeps its own font.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="TextMeshProUGUI"/> component.
    /// </summary>
    [System.Serializable]
    public class TextMeshProUGUISettings : IComponentSettings
    {
        public Type Type => typeof(TextMeshProUGUI);

        public void Save(UnityEngine.Component component)
        {
            var textField = component as TextMeshProUGUI;
            this.text = textField.text;
            this.fontSize = textField.fontSize;
            this.enableAutoSizing = textField.enableAutoSizing;
            this.fontSizeMin = textField.fontSizeMin;
            this.fontSizeMax = textField.fontSizeMax;
            this.weight = textField.fontWeight;
            this.color = textField.color;
            this.margin = textField.margin;
            this.alignment = textField.alignment;
            this.overflowMode = textField.overflowMode;
            this.wrapping = textField.enableWordWrapping;
            this.fontStyle = textField.fontStyle;
        }

        /// <summary>
        /// fontSize is written before auto-sizing is switched on and its min and max are set. When
        /// enableAutoSizing is true, the text is sized within fontSizeMin to fontSizeMax rather
        /// than at fontSize.
        /// </summary>
        public void Load(UnityEngine.Component component)
        {
            (component as TextMeshProUGUI).text = this.text;
            (component as TextMeshProUGUI).fontSize = this.fontSize;
            (component as TextMeshProUGUI).enableAutoSizing = this.enableAutoSizing;
            (component as TextMeshProUGUI).fontSizeMin = this.fontSizeMin;
            (component as TextMeshProUGUI).fontSizeMax = this.fontSizeMax;
            (component as TextMeshProUGUI).color = this.color;
            (component as TextMeshProUGUI).margin = this.margin;
            (component as TextMeshProUGUI).alignment = this.alignment;
            (component as TextMeshProUGUI).enableWordWrapping = this.wrapping;
            (component as TextMeshProUGUI).overflowMode = this.overflowMode;
            (component as TextMeshProUGUI).fontWeight = this.weight;
            (component as TextMeshProUGUI).fontStyle = this.fontStyle;
        }

        public string text;
        public float fontSize;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public Color color;
        /// <summary>
        /// Margins are stored as a Vector4 in TMP's order: left, top, right, bottom.
        /// </summary>
        public Vector4 margin;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public bool wrapping;
        public FontWeight weight;
        /// <summary>
        /// Only fontStyle has an explicit default. An unsaved instance has null text and a fully
        /// transparent black color, since Color defaults to all zeros.
        /// </summary>
        public FontStyles fontStyle = FontStyles.Normal;
    }
}
