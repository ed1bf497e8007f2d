// Stand-in for TMPro's text components (TextMesh Pro is not available here): TMP_Text,
// TextMeshProUGUI and TextMeshPro keep their text and settings; sizes are estimated from the text's
// length and the font size (no glyphs are laid out); links are parsed from the rich text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only the text setter and GetTextInfo set havePropertiesChanged, which makes the next
    /// textInfo read reparse. Hit tests, rendered sizes and overflow use a grid where each
    /// character is half the font size wide and each line is 1.2 times the font size tall, not
    /// glyph metrics. Results can therefore differ from TextMesh Pro's.
    /// </summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64,
        Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }

    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    /// <summary>A horizontal and a vertical alignment, one flag of each.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string m_Id;
        internal string m_Text;

        public string GetLinkID() => m_Id ?? "";

        public string GetLinkText() => m_Text ?? "";
    }

    /// <summary>What the text holds once parsed: its visible characters, lines, words and links.</summary>
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];

        public TMP_TextInfo()
        {
        }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_Tag = new Regex("<[^<>]+>");
        static readonly Regex s_Link = new Regex("<link(?:=\"?([^\">]*)\"?)?>(.*?)</link>", RegexOptions.Singleline);

        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected FontWeight m_fontWeight = FontWeight.Regular;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_wordSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected float m_paragraphSpacing;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected int m_maxVisibleLines = 99999;
        [SerializeField] protected int m_firstVisibleCharacter;
        [SerializeField] protected int m_pageToDisplay = 1;
        [SerializeField] protected bool m_parseCtrlCharacters = true;
        [SerializeField] protected bool m_isRightToLeft;
        [SerializeField] protected Color32 m_faceColor = new Color32(255, 255, 255, 255);
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected bool m_enableKerning = true;
        [SerializeField] protected bool m_enableExtraPadding;
        [SerializeField] protected bool m_autoSizeTextContainer;

        [NonSerialized] TMP_TextInfo m_TextInfo;

        public static event Action<TMP_Text> OnFontAssetRequest;

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (m_text == value)
                    return;
                m_text = value;
                havePropertiesChanged = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);

        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);

        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);

        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString();

        public void SetText(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);

        /// <summary>TMP's numeric format: {0} or {0:2} (two decimals).</summary>
        static string Format(string source, params float[] args) =>
            Regex.Replace(source ?? "", "\\{(\\d)(?::(\\d))?\\}", m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                if (i >= args.Length)
                    return m.Value;
                return m.Groups[2].Success ? args[i].ToString("F" + m.Groups[2].Value) : args[i].ToString();
            });

        public bool havePropertiesChanged { get; set; }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                m_fontAsset = value;
                SetAllDirty();
            }
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set => m_sharedMaterial = value;
        }

        public virtual Material fontMaterial
        {
            // Reading fontMaterial here returns the shared material itself. In TextMesh Pro,
            // reading it creates and returns an instance of the material.
            get => fontSharedMaterial;
            set => m_sharedMaterial = value;
        }

        public virtual Material[] fontSharedMaterials
        {
            get => new[] { fontSharedMaterial };
            set => m_sharedMaterial = value != null && value.Length > 0 ? value[0] : null;
        }

        public override Material material
        {
            get => fontSharedMaterial;
            set => m_sharedMaterial = value;
        }

        /// <summary>
        /// These setters only store the value. TextMesh Pro's setters also flag the object for a
        /// rebuild. Here, changing the font size, wrapping, margins or spacing leaves a cached
        /// textInfo (its lineCount, for example) stale until the text itself changes or
        /// ForceMeshUpdate is called.
        /// </summary>
        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public float fontSizeMin
        {
            get => m_fontSizeMin;
            set => m_fontSizeMin = value;
        }

        public float fontSizeMax
        {
            get => m_fontSizeMax;
            set => m_fontSizeMax = value;
        }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set => m_enableAutoSizing = value;
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set => m_fontStyle = value;
        }

        public bool isUsingBold => (m_fontStyle & FontStyles.Bold) != 0;

        public FontWeight fontWeight
        {
            get => m_fontWeight;
            set => m_fontWeight = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }

        public TextWrappingModes textWrappingMode
        {
            get => m_TextWrappingMode;
            set => m_TextWrappingMode = value;
        }

        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set => m_overflowMode = value;
        }

        public bool richText
        {
            get => m_isRichText;
            set => m_isRichText = value;
        }

        public Vector4 margin
        {
            get => m_margin;
            set => m_margin = value;
        }

        public float characterSpacing
        {
            get => m_characterSpacing;
            set => m_characterSpacing = value;
        }

        public float wordSpacing
        {
            get => m_wordSpacing;
            set => m_wordSpacing = value;
        }

        public float lineSpacing
        {
            get => m_lineSpacing;
            set => m_lineSpacing = value;
        }

        public float paragraphSpacing
        {
            get => m_paragraphSpacing;
            set => m_paragraphSpacing = value;
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set => m_maxVisibleCharacters = value;
        }

        public int maxVisibleLines
        {
            get => m_maxVisibleLines;
            set => m_maxVisibleLines = value;
        }

        public int firstVisibleCharacter
        {
            get => m_firstVisibleCharacter;
            set => m_firstVisibleCharacter = value;
        }

        public int pageToDisplay
        {
            get => m_pageToDisplay;
            set => m_pageToDisplay = value;
        }

        public bool parseCtrlCharacters
        {
            get => m_parseCtrlCharacters;
            set => m_parseCtrlCharacters = value;
        }

        public bool isRightToLeftText
        {
            get => m_isRightToLeft;
            set => m_isRightToLeft = value;
        }

        public Color32 faceColor
        {
            get => m_faceColor;
            set => m_faceColor = value;
        }

        public Color32 outlineColor
        {
            get => m_outlineColor;
            set => m_outlineColor = value;
        }

        public float outlineWidth
        {
            get => m_outlineWidth;
            set => m_outlineWidth = value;
        }

        public bool enableKerning
        {
            get => m_enableKerning;
            set => m_enableKerning = value;
        }

        public bool extraPadding
        {
            get => m_enableExtraPadding;
            set => m_enableExtraPadding = value;
        }

        public bool autoSizeTextContainer
        {
            get => m_autoSizeTextContainer;
            set => m_autoSizeTextContainer = value;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>The text as shown: rich-text tags removed.</summary>
        public string GetParsedText() => m_isRichText ? s_Tag.Replace(m_text ?? "", "") : m_text ?? "";

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_TextInfo == null || havePropertiesChanged)
                    ForceMeshUpdate();
                return m_TextInfo;
            }
        }

        public TMP_TextInfo GetTextInfo(string text)
        {
            string old = m_text;
            m_text = text ?? "";
            ForceMeshUpdate();
            TMP_TextInfo info = m_TextInfo;
            m_text = old;
            havePropertiesChanged = true;
            return info;
        }

        /// <summary>Parses the text into the text info: counts and links (positions counted in the shown text).</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var info = new TMP_TextInfo(this);
            string shown = GetParsedText();
            info.characterCount = shown.Length;
            // No glyphs or per-character info are produced here. The counts come from splitting
            // the tag-free string, and lineCount wraps at the unscaled font size even when
            // auto-sizing is on. pageCount and materialCount are always 1, whereas TextMesh Pro
            // derives them from layout, paging and sub-meshes.
            info.spaceCount = shown.Split(' ').Length - 1;
            info.wordCount = shown.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            info.lineCount = shown.Length == 0 ? 0 : WrappedLines(shown, WrapWidth).Count;
            info.pageCount = 1;
            info.materialCount = 1;
            var links = new List<TMP_LinkInfo>();
            if (m_isRichText)
            {
                foreach (Match m in s_Link.Matches(m_text ?? ""))
                {
                    int first = s_Tag.Replace((m_text ?? "").Substring(0, m.Index), "").Length;
                    string linkText = s_Tag.Replace(m.Groups[2].Value, "");
                    links.Add(new TMP_LinkInfo
                    {
                        textComponent = this,
                        hashCode = m.Groups[1].Value.GetHashCode(),
                        linkIdFirstCharacterIndex = m.Groups[1].Index,
                        linkIdLength = m.Groups[1].Length,
                        linkTextfirstCharacterIndex = first,
                        linkTextLength = linkText.Length,
                        m_Id = m.Groups[1].Value,
                        m_Text = linkText
                    });
                }
            }

            info.linkInfo = links.ToArray();
            info.linkCount = links.Count;
            m_TextInfo = info;
            havePropertiesChanged = false;
        }

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);

        /// <summary>
        /// This does nothing in this stub, unlike TextMesh Pro, which recomputes the mesh padding
        /// from the material.
        /// </summary>
        public virtual void UpdateMeshPadding()
        {
        }

        #region measurement

        /// <summary>The font size the text is shown at (auto-sizing shrinks it to fit the rect, down to the minimum).</summary>
        internal float ShownFontSize
        {
            get
            {
                if (!m_enableAutoSizing || rectTransform == null)
                    return m_fontSize;
                Rect r = rectTransform.rect;
                float size = m_fontSizeMax;
                while (size > m_fontSizeMin)
                {
                    Vector2 v = Measure(GetParsedText(), size, enableWordWrapping ? r.width - m_margin.x - m_margin.z : float.PositiveInfinity);
                    if (v.x <= r.width - m_margin.x - m_margin.z && v.y <= r.height - m_margin.y - m_margin.w)
                        break;
                    size -= 1f;
                }

                return Mathf.Max(size, m_fontSizeMin);
            }
        }

        float WrapWidth => enableWordWrapping && rectTransform != null ? rectTransform.rect.width - m_margin.x - m_margin.z : float.PositiveInfinity;

        internal static float CharWidth(float size) => size * 0.5f;

        internal static float LineHeight(float size) => size * 1.2f;

        /// <summary>The lines the text breaks into at a width (at word breaks where it can).</summary>
        List<string> WrappedLines(string shown, float width, float size = -1f)
        {
            if (size < 0f)
                size = m_fontSize;
            var lines = new List<string>();
            foreach (string paragraph in shown.Replace("\r", "").Split('\n'))
            {
                if (float.IsInfinity(width) || width <= 0f)
                {
                    lines.Add(paragraph);
                    continue;
                }

                int perLine = Mathf.Max(1, (int)(width / (CharWidth(size) + m_characterSpacing * 0.01f * size)));
                string rest = paragraph;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0)
                        cut = perLine;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                }

                lines.Add(rest);
            }

            return lines;
        }

        Vector2 Measure(string shown, float size, float width)
        {
            if (string.IsNullOrEmpty(shown))
                return Vector2.zero;
            List<string> lines = WrappedLines(shown, width, size);
            int longest = 0;
            foreach (string line in lines)
                longest = Mathf.Max(longest, line.Length);
            float w = longest * (CharWidth(size) + m_characterSpacing * 0.01f * size);
            float h = lines.Count * LineHeight(size) + (lines.Count - 1) * m_lineSpacing * 0.01f * size;
            return new Vector2(w, h);
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string shown = m_isRichText ? s_Tag.Replace(text ?? "", "") : text ?? "";
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            Vector2 v = Measure(shown, size, enableWordWrapping ? width - m_margin.x - m_margin.z : float.PositiveInfinity);
            return new Vector2(v.x + m_margin.x + m_margin.z, v.y + m_margin.y + m_margin.w);
        }

        public virtual float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;

        public virtual float preferredHeight => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;

        public virtual float flexibleWidth => -1f;

        public virtual float flexibleHeight => -1f;

        public virtual float minWidth => 0f;

        public virtual float minHeight => 0f;

        public virtual int layoutPriority => 0;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        Vector2 RenderedSize => Measure(GetParsedText(), ShownFontSize, WrapWidth);

        public float renderedWidth => RenderedSize.x;

        public float renderedHeight => RenderedSize.y;

        public Bounds textBounds
        {
            get
            {
                Vector2 size = RenderedSize;
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, size.x, size.y);
                return new Bounds(new Vector3(r.xMin + m_margin.x + size.x / 2f, r.yMax - m_margin.y - size.y / 2f, 0f), size);
            }
        }

        public Bounds bounds => textBounds;

        /// <summary>Whether the shown text needs more room than its rect has.</summary>
        public bool isTextOverflowing
        {
            get
            {
                if (rectTransform == null)
                    return false;
                Rect r = rectTransform.rect;
                Vector2 size = RenderedSize;
                return size.y > r.height - m_margin.y - m_margin.w + 0.01f || !enableWordWrapping && size.x > r.width - m_margin.x - m_margin.z + 0.01f;
            }
        }

        public bool isTextTruncated => isTextOverflowing && (m_overflowMode == TextOverflowModes.Truncate || m_overflowMode == TextOverflowModes.Ellipsis);

        /// <summary>The index of the shown character at a local point (laid out from the rect's top-left), or -1.</summary>
        internal int CharacterAt(Vector2 local)
        {
            if (rectTransform == null)
                return -1;
            Rect r = rectTransform.rect;
            float size = ShownFontSize;
            List<string> lines = WrappedLines(GetParsedText(), WrapWidth, size);
            int line = (int)((r.yMax - m_margin.y - local.y) / LineHeight(size));
            if (local.y > r.yMax - m_margin.y || line < 0 || line >= lines.Count)
                return -1;
            int column = (int)((local.x - r.xMin - m_margin.x) / CharWidth(size));
            if (column < 0 || column >= lines[line].Length)
                return -1;
            string all = GetParsedText();
            int index = 0;
            for (int i = 0; i < line; i++)
            {
                index = all.IndexOf(lines[i], index, StringComparison.Ordinal) + lines[i].Length;
                while (index < all.Length && (all[index] == ' ' || all[index] == '\n'))
                    index++;
            }

            return index + column;
        }

        #endregion

        internal override string DeviceText => isActiveAndEnabled && !(this is TextMeshPro) ? TextMeasure.Quote(GetParsedText()) : null;
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        protected TextMeshProUGUI()
        {
        }
    }

    /// <summary>Text in the 3D world (on a mesh renderer rather than a canvas).</summary>
    public class TextMeshPro : TMP_Text
    {
        protected TextMeshPro()
        {
        }

        /// <summary>
        /// These are plain stored values in this stub. TextMesh Pro reads and writes them on the
        /// object's mesh renderer, so they have no effect on drawing order here.
        /// </summary>
        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link under a screen position, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local))
                return -1;
            int index = text.CharacterAt(local);
            if (index < 0)
                return -1;
            TMP_LinkInfo[] links = text.textInfo.linkInfo;
            for (int i = 0; i < text.textInfo.linkCount; i++)
            {
                if (index >= links[i].linkTextfirstCharacterIndex && index < links[i].linkTextfirstCharacterIndex + links[i].linkTextLength)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// visibleOnly is ignored here, and any character on the grid can be returned. TextMesh Pro
        /// uses the flag to skip characters that are not visible.
        /// </summary>
        public static int FindIntersectingCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
        {
            if (text == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local))
                return -1;
            return text.CharacterAt(local);
        }

        public static bool IsIntersectingRectTransform(RectTransform rectTransform, Vector3 position, Camera camera) =>
            RectTransformUtility.RectangleContainsScreenPoint(rectTransform, position, camera);
    }

    /// <summary>A font made usable for TMP text; it keeps its source font and material.</summary>
    [Serializable]
    public class TMP_FontAsset : ScriptableObject
    {
        [SerializeField] Font m_SourceFontFile;

        public Material material;

        public Font sourceFontFile => m_SourceFontFile;

        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        /// <summary>
        /// Only the name, source font and a distance-field material are set up here. No atlas, face
        /// info or character table is created, as TextMesh Pro's dynamic font asset creation would
        /// do.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null)
                return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name;
            asset.m_SourceFontFile = font;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return asset;
        }

        /// <summary>
        /// Both checks always return true here. TextMesh Pro looks the characters up in the asset's
        /// character table.
        /// </summary>
        public bool HasCharacter(char character) => true;

        public bool HasCharacters(string text) => true;
    }

    /// <summary>A custom validator for TMP_InputField: it inserts an accepted character itself and returns it, or returns 0.</summary>
    [Serializable]
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
