/*
 * Presents a set of language buttons and routes the user's choice to the localization config
 * spark. Initialize builds three appearance traits and an action trait, registers the
 * language-selected cause, and wires a CompLocalizationLanguages component whose OnLanguageChanged
 * feeds HandleLanguageChanged. The available languages are read from the first loaded
 * LocalizationConfig spark, either right away or once a chapter load finishes. A choice is written
 * to that config and then rebroadcast through OnLanguageSelected, which CauseLanguageSelected
 * subscribes to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    /// <summary>
    /// Displays options to select a language
    /// </summary>
    public class LocalizationLanguage : Symbol
    {
        /// <summary>
        /// Raised only after the choice has been passed to the config; nothing is raised when no
        /// config spark is loaded.
        /// </summary>
        public Action<string>? OnLanguageSelected;

        private CompLocalizationLanguages _compLocalizationLanguages;
        private Dictionary<string, string> _languageCodes = new ();
        /// <summary>
        /// Found on the first selection and cached afterwards; it stays null until a
        /// LocalizationConfig spark is loaded.
        /// </summary>
        private LocalizationConfig? _localizationConfigSpark;

        private TraitAnonymous<Color32> _traitButtonColor;
        private TraitAnonymous<Color32> _traitTextColor;
        private TraitAnonymous<float> _traitButtonSpacing;

        protected override void Initialize()
        {
            base.Initialize();

            // Each trait setter reaches the component through the field, so the lambdas read
            // _compLocalizationLanguages when they run, not when they are built; the component is
            // assigned further down.
            _traitButtonColor = new TraitAnonymous<Color32>(
                "Button Color",
                (color) => _compLocalizationLanguages.SetButtonColor(color),
                new Color32(127, 127, 127, 255)
            );

            _traitTextColor = new TraitAnonymous<Color32>(
                "Text Color",
                (color) => _compLocalizationLanguages.SetTextColor(color),
                new Color32(255, 255, 255, 255)
            );

            _traitButtonSpacing = new TraitAnonymous<float>(
                "Button Spacing",
                (spacing) => _compLocalizationLanguages.SetButtonSpacing(spacing),
                10
            );

            AddTrait(typeof(LocalizationLanguage), _traitButtonColor);
            AddTrait(typeof(LocalizationLanguage), _traitTextColor);
            AddTrait(typeof(LocalizationLanguage), _traitButtonSpacing);
            // Exposes UpdateLanguages as a trait, so the language list can be rebuilt on demand as
            // well as by the automatic call at the end of Initialize.
            AddTrait(typeof(LocalizationLanguage), new TraitAnonymous<Action>("Update Languages", UpdateLanguages));

            // CauseLanguageSelected subscribes to OnLanguageSelected in its constructor, which
            // ties the cause to this spark's selections.
            AddCauseDefinition<CauseLanguageSelected>();

            _compLocalizationLanguages = Actor.GetOrAddComponent<CompLocalizationLanguages>();
            _compLocalizationLanguages.OnLanguageChanged += HandleLanguageChanged;
            // The component's initial layout comes from the trait defaults: spacing 10, white text
            // and mid grey (127,127,127) buttons.
            _compLocalizationLanguages.Initialize(
                _traitButtonSpacing.Value,
                _traitTextColor.Value,
                _traitButtonColor.Value
            );

            // If the AssetCache is loading a chapter, when it's done, it will update the languages.
            // Otherwise, we'll call it directly.
            if (AssetCache.Instance.IsLoadingChapter)
            {
                // The handler removes itself when it runs, so the list is refreshed once for this
                // load only.
                AssetCache.Instance.OnSelectedChapterChangeDone += OnChapterLoaded;
            }
            else
            {
                UpdateLanguages();
            }
        }

        /// <summary>
        /// On language choice selected
        /// </summary>
        private void HandleLanguageChanged(string languageCode)
        {
            // The config is resolved on demand rather than in Initialize; once found, it is reused
            // for every later selection.
            ValidateLocalizationConfig();

            if (_localizationConfigSpark == null)
            {
                LogUtility.LogError("Missing Localization Config spark");
                return;
            }

            // The config receives the language before listeners are notified, so
            // OnLanguageSelected handlers run after the config has been updated.
            _localizationConfigSpark.SetSelectedLanguage(languageCode);
            OnLanguageSelected?.Invoke(languageCode);
        }

        /// <summary>
        /// Validates a LocalizationConfig spark is loaded. This is required to drive the localization system
        /// </summary>
        private void ValidateLocalizationConfig()
        {
            if (_localizationConfigSpark != null)
            {
                return;
            }

            // Takes the first LocalizationConfig among the loaded sparks and ignores any others. A
            // failed lookup leaves the field null, so the next selection searches again.
            _localizationConfigSpark = AssetCache.Instance.LoadedSparks.FirstOrDefault(s => s is LocalizationConfig) as LocalizationConfig;
        }

        /// <summary>
        /// Called when a new chapter has been loaded. We'll update the languages shown.
        /// </summary>
        private void OnChapterLoaded(object sender, Chapters.Chapter e)
        {
            AssetCache.Instance.OnSelectedChapterChangeDone -= OnChapterLoaded;
            UpdateLanguages();
        }

        /// <summary>
        /// Updates the languages shown as options to pick. Languages are retrieved from the LocalizationConfig spark
        /// </summary>
        private void UpdateLanguages()
        {
            // Unlike selection handling, this lookup is not cached and runs afresh on every
            // refresh.
            var localizationConfig = AssetCache.Instance.LoadedSparks.FirstOrDefault(s => s is LocalizationConfig) as LocalizationConfig;

            if (localizationConfig == null)
            {
                LogUtility.LogError("Cannot support localization: Missing LocalizationConfig spark");
                return;
            }

            // The languages arrive through a callback. Buttons are regenerated only on success; a
            // failure leaves the existing buttons untouched.
            localizationConfig.GetAvailableLanguages((success, languages) =>
            {
                if (!success)
                {
                    LogUtility.LogError("Error retrieving available languages");
                    return;
                }

                _compLocalizationLanguages.GenerateLanguages(languages);
            });
        }
    }
}
