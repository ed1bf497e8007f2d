/*
 * Keeps a selectable list of font names for a text display and applies the chosen font to it.
 * Construction turns each bundled font path into a TextMeshPro font asset and fills the list with
 * "Default" followed by each font's file name. It then reapplies the current selection. FetchFonts
 * contains no await, so this finishes before the constructor returns. On each set, the selected
 * name maps to the component's default font or to the first loaded font whose name ends with it,
 * and that font is set on the component before the value is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Utilities;
using UnityEngine;
using TMPro;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using System.IO;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class TraitFontSelected : TraitAnonymous<DynamicEnum>
    {
        private bool _isFetchingFonts;

        private CompTextDisplay _textComponent;
        /// <summary>
        /// Replaced as a whole by FetchFonts. Its order matches DisplayNames after the leading
        /// "Default" entry.
        /// </summary>
        public List<TMP_FontAsset> FontsAvailable = new List<TMP_FontAsset>();

        public TraitFontSelected(string label, Spark.BundledAssetInfo[] bundledAssetPaths, CompTextDisplay textComponent = null, DynamicEnum initialValue = null) : base(label, initialValue)
        {
            SetupTrait(bundledAssetPaths, textComponent);
        }

        public override Guid Guid { get { return new Guid("36b44340-940b-44e7-b4a5-c12bcedbc5a8"); } }

        private void SetupTrait(Spark.BundledAssetInfo[] bundledAssetPaths, CompTextDisplay mainGraphic)
        {
            // Ensures _value exists before FetchFonts writes names into it.
            if (_value == null)
                Value = new DynamicEnum();
            _textComponent = mainGraphic;
            FetchFonts(bundledAssetPaths);
        }

        protected override void OnSet(DynamicEnum value)
        {
            // With no names there is nothing to map, so the value is stored without touching the
            // font.
            if (value.DisplayNames.Count == 0)
            {
                base.OnSet(value);
                return;
            }
            if (_textComponent != null)
            {
                string fontName = value.DisplayNames[value.CurrentIndex];
                TMP_FontAsset newFont;

                if (fontName == "Default")
                {
                    newFont = _textComponent.DefaultFont;
                }
                else
                {
                    // The display names are Path.GetFileName of the asset names, so a suffix match
                    // finds them. For example, an asset named "Fonts/Arial" is listed as "Arial".
                    // The first matching font wins.
                    newFont = FontsAvailable.FirstOrDefault(x => x.name.EndsWith(fontName ?? ""));
                }
                _textComponent.SetFont(newFont);
            }
            base.OnSet(value);
        }

        public async Task FetchFonts(Spark.BundledAssetInfo[] imagePaths)
        {
            _isFetchingFonts = true;
            Font[] fonts = imagePaths.Select(x => new Font(x.Path)).ToArray();
            _isFetchingFonts = false;

            var fontsAvailable = new List<TMP_FontAsset>();
            foreach (var font in fonts)
            {
                var fontTmp = TMP_FontAsset.CreateFontAsset(font);
                // A font that fails to convert is logged and skipped, so FontsAvailable can be
                // shorter than the list of paths.
                if (fontTmp == null)
                {
                    Debug.LogWarning($"[{nameof(TextViewer)}] Could not create font asset for font {font.name}: {font}");
                    continue;
                }
                fontTmp.name = font.name;
                fontTmp.material.shader = Shader.Find("TextMeshPro/Distance Field SSD");
                fontsAvailable.Add(fontTmp);
            }
            FontsAvailable = fontsAvailable.ToList();

            // "Default" is always entry 0. OnSet then reapplies the current index against the
            // rebuilt names.
            _value.DisplayNames.Clear();
            _value.DisplayNames.Add("Default");
            _value.DisplayNames.AddRange(FontsAvailable.Select(x => Path.GetFileName(x.name)).ToList());
            OnSet(_value);
        }
    }
}
