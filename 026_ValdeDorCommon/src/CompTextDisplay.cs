/*
 * Keeps every text setting in its own field and copies it to a TMP_Text only once one has been
 * found or created, so values set before Setup are not lost. Setup finds a TMP_Text on this object
 * or a child, or adds a TextMeshProUGUI, and then pushes all stored values to it. After that, each
 * property setter writes to the field and to the component. Scramble mode has Update overwrite the
 * shown text every frame, while Text keeps storing new values. Turning scramble off shows the last
 * stored text again.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common
{
    /// <summary>
    /// CompTextDisplay is a component EA sparks use to create text elements.<br/>
    /// It wraps the UGUI TextMeshProUGUI component as a convenient spark component.<br/>
    /// The CompTextDisplay interface abstracts that of the Unity UGUI Text component.<br/>
    /// |<br/>
    /// Typical usage:<br/>
    /// |<br/>
    /// <code>
    /// var textDisplay = gameObject.GetComponent&lt;CompTextDisplay&gt;() ?? gameObject.AddComponent&lt;CompTextDisplay&gt;();<br/>
    /// <br/>
    /// textDisplay.Text = "--{{&lt;line:Featured&gt;}}--";<br/>
    /// </code>
    /// </summary>
    public class CompTextDisplay : MonoBehaviour
    {
        /// <summary>
        /// Null until Setup or SetupKeepDisplayValues runs, so every setter checks it before
        /// writing to the component.
        /// </summary>
        TMP_Text _textDisplay = null;

        string _text;
        Color32 _color = UnityEngine.Color.white;
        bool _raycastTarget;
        float _fontSize;
        float autoFontSizeMin = 8f;
        float autoFontSizeMax = 512f;
        bool autoFontSizeEnabled;
        Vector4 _margin;
        TextAlignmentOptions _alignment;
        bool _scrambled;
        /// <summary>
        /// Lets Start skip Setup when a caller has already run Setup or SetupKeepDisplayValues.
        /// </summary>
        bool isSetup = false;
        TMP_FontAsset _currentFont;

        public string Text
        {
            get => _text;
            set
            {
                // The raw value is stored, and unescaping happens only on the copy sent to the
                // component, so the getter returns exactly what was set.
                _text = value;
                if (_textDisplay != null && !_scrambled)
                {
                    value = UnescapeText(value);
                    _textDisplay.text = value;
                }
            }
        }
        private static string UnescapeText(string value)
        {
            // Text with no backslash-u sequence is returned unchanged, so strings without such
            // escapes skip Regex.Unescape. Once it runs, other escapes in the string, such as \n,
            // are unescaped as well.
            if (value == null || !Regex.IsMatch(value, @"\\u.{4}")) // looking for \u####
                return value;
            // Regex.Unescape throws ArgumentException on a malformed escape, for example a
            // trailing backslash, and the raw text is shown instead.
            try { return Regex.Unescape(value); }
            catch (System.ArgumentException) { return value; }
        }
        public Color32 Color
        {
            get => _color;
            set
            {
                _color = value;
                if (_textDisplay != null)
                    _textDisplay.color = value;
            }
        }
        public bool RaycastTarget
        {
            get => _raycastTarget;
            set
            {
                _raycastTarget = value;
                if (_textDisplay != null)
                    _textDisplay.raycastTarget = value;
            }
        }
        /// <summary>
        /// You may not want to enable fixed size when enabling auto size. 
        /// Only one of them will take effect.<br/>
        /// When Auto Size is not enabled, the font size is the value you set.<br/>
        /// When Auto Size is enabled, the font size is the value calculated by Auto Size.
        /// </summary>
        public float FontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                if (_textDisplay != null)
                    _textDisplay.fontSize = value;
            }
        }
        /// <summary>
        /// Turning auto size on writes 8 and 512 to the component's limits, but the stored
        /// AutoFontSizeMin and AutoFontSizeMax stay as they were. Turning it off reassigns FontSize
        /// through its setter, so the component goes back to the stored fixed size.
        /// </summary>
        public bool AutoFontSizeEnabled
        {
            get => autoFontSizeEnabled;
            set
            {
                autoFontSizeEnabled = value;
                if (_textDisplay)
                    _textDisplay.enableAutoSizing = value;
                // start auto size from a non-zero value.
                if (_textDisplay && value)
                    _textDisplay.fontSizeMin = 8f;
                if (_textDisplay && value)
                    _textDisplay.fontSizeMax = 512f;
                if (!value) FontSize = FontSize;
            }
        }
        public float AutoFontSizeMin
        {
            get => autoFontSizeMin;
            set
            {
                autoFontSizeMin = value;
                if (_textDisplay)
                    _textDisplay.fontSizeMin = value;
            }
        }
        public float AutoFontSizeMax
        {
            get => autoFontSizeMax;
            set
            {
                autoFontSizeMax = value;
                if (_textDisplay)
                    _textDisplay.fontSizeMax = value;
            }
        }
        public TextAlignmentOptions Alignment
        {
            get => _alignment;
            set
            {
                _alignment = value;
                if (_textDisplay != null)
                    _textDisplay.alignment = value;
            }
        }
        public Vector4 Margin // base margin for edges on text, additive with enable auto size
        {
            get => _margin;
            set
            {
                _margin = value;
                if (_textDisplay != null)
                    _textDisplay.margin = value;
            }
        }

        /// <summary>
        /// Set in Setup from the component's own font before any chosen font is applied, so it
        /// keeps the font the component started with.
        /// </summary>
        internal TMP_FontAsset DefaultFont { get; private set; }

        /// <summary>
        /// A font chosen through SetFont wins. Before Setup has run and with no chosen font, this
        /// is null.
        /// </summary>
        internal TMP_FontAsset CurrentFont
        {
            get
            {
                if (_currentFont != null)
                    return _currentFont;
                if (_textDisplay == null)
                    return null;
                return _textDisplay.font;
            }
            set => SetFont(value);
        }

        void Start()
        {
            if (!isSetup) Setup();
        }

        public void Setup()
        {
            // GetComponentInChildren also checks this object, so a TMP_Text on the object itself
            // or on a child is reused.
            _textDisplay = GetComponentInChildren<TMP_Text>();
            if (_textDisplay == null)
            {
                // The CanvasRenderer is added first, because TextMeshProUGUI draws through it.
                gameObject.AddComponent<CanvasRenderer>();
                _textDisplay = gameObject.AddComponent<TextMeshProUGUI>();
            }

            if (_textDisplay == null)
            {
                Debug.LogError($"Component {typeof(TMP_Text)} could not be added to spark object {gameObject.name} successfully.");
                return;
            }

            // Every stored value is pushed here, including any set before Setup through property
            // setters that skipped the component while it was null.
            _textDisplay.text = UnescapeText(Text);
            _textDisplay.color = Color;
            _textDisplay.fontSize = FontSize;
            _textDisplay.raycastTarget = RaycastTarget;
            DefaultFont = _textDisplay.font;
            if (_currentFont != null)
                _textDisplay.font = _currentFont;
            _textDisplay.margin = Margin;
            _textDisplay.alignment = Alignment;
            _textDisplay.enableAutoSizing = AutoFontSizeEnabled;
            _textDisplay.fontSizeMin = AutoFontSizeMin;
            _textDisplay.fontSizeMax = AutoFontSizeMax;
            isSetup = true;
        }

        /// <summary>
        /// Takes its values from an existing TMP_Text instead of pushing stored ones. When none
        /// exists, a full Setup runs instead.
        /// </summary>
        public void SetupKeepDisplayValues()
        {
            _textDisplay = GetComponentInChildren<TMP_Text>();
            if (_textDisplay == null)
            {
                Setup();
            }
            else
            {
                // Only text, color, size, margin and alignment are read back. Raycast target, font
                // and auto-size settings are neither read nor pushed.
                Text = _textDisplay.text;
                Color = _textDisplay.color;
                FontSize = _textDisplay.fontSize;
                Margin = _textDisplay.margin;
                Alignment = _textDisplay.alignment;
                isSetup = true;
            }
        }

        /// <summary>
        /// Writes the same margin to all four edges, directly on the component. The Margin field is
        /// left unchanged, and the call does nothing before Setup.
        /// </summary>
        public void SetMargin(float margin)
        {
            if (_textDisplay == null)
                return;

            _textDisplay.margin = Vector4.one * margin;
        }

        public void ScrambleText(bool isScrambled)
        {
            _scrambled = isScrambled;
            // Reassigning the stored text through Text puts the real text back in place of the
            // random numbers Update wrote.
            if (!isScrambled)
                Text = _text;
        }

        void Update()
        {
            if (!_scrambled || _textDisplay == null)
                return;

            // A random number from 0 to 360 with two decimals, such as "123.45", replaces the text
            // each frame.
            _textDisplay.text = Random.Range(0f, 360f).ToString("F2");
        }
        
        /// <summary>
        /// The font is stored even before Setup, and Setup applies it once the component exists.
        /// </summary>
        public void SetFont(TMP_FontAsset fontAsset)
        {
            _currentFont = fontAsset;
            if (_textDisplay != null)
                _textDisplay.font = fontAsset;
        }
    }
}
