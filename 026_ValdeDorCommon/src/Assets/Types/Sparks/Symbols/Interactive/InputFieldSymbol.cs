/*
 * Instantiates a TextMeshPro input field prefab under the actor and exposes its placeholder, text,
 * font sizing, interactability and state colors as traits. Initialize has to run first, because
 * the two causes and the effect look up the TMP_InputField among the actor's children when
 * constructed. The causes forward its change and end-edit events as output 0, and the effect
 * copies its current text into a chosen TextViewer spark. The placeholder font size traits are
 * paired so the auto-size trait hides and restores the fixed size. Every color trait rewrites the
 * field's whole ColorBlock.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive
{
    [System.ComponentModel.DisplayName("Input Field")]
    public class InputFieldSymbol : Symbol
    {
        protected TMP_InputField _inputField;
        /// <summary>
        /// Protected so a subclass can assign these before Initialize; they are only looked up in
        /// the prefab while still null.
        /// </summary>
        protected TextMeshProUGUI _placeholder;
        protected TextMeshProUGUI _text;

        private TraitAnonymous<Color32> _traitHighlightColor;
        private TraitAnonymous<Color32> _traitNormalColor;
        private TraitAnonymous<Color32> _traitPressedColor;
        private TraitAnonymous<Color32> _traitSelectedColor;
        private TraitAnonymous<Color32> _traitDisabledColor;

        protected override void Initialize()
        {
            base.Initialize();

            // The lookups below rely on this prefab containing Text Area/Placeholder and Text
            // Area/Text. If either path is missing, Find returns null and the GetComponent call
            // throws.
            var prefab = Resources.Load<TMP_InputField>("UI/UIElements/InputField");

            // Passing false keeps the prefab's local position, rotation and scale relative to the
            // actor instead of preserving its world placement.
            _inputField = Object.Instantiate(prefab, Actor.transform, false);
            
            if (_placeholder == null)
            {
                _placeholder = _inputField.transform.Find("Text Area/Placeholder").GetComponent<TextMeshProUGUI>();
                // Black is applied only when the component is looked up here, which matches the
                // Color.black default given to the color traits below.
                _placeholder.color = Color.black;
            }

            if (_text == null)
            {
                _text = _inputField.transform.Find("Text Area/Text").GetComponent<TextMeshProUGUI>();
                _text.color = Color.black;
            }

            AddTrait(typeof(InputFieldSymbol), new TraitAnonymous<string>("Placeholder Text",
                                                                          () => _placeholder.text,
                                                                          value => _placeholder.text = value));

            AddTrait(typeof(InputFieldSymbol),
                     new TraitAnonymous<Color32>("Placeholder Text Color",
                                                 () => _placeholder.color,
                                                 val => _placeholder.color = val,
                                                 Color.black));

            // The size trait is built first because the auto-size trait hides it and saves or
            // restores its value.
            var placeholderFontSizeTrait = CreateFontSizeTrait("Placeholder Font Size", _placeholder);
            AddTrait(typeof(InputFieldSymbol), placeholderFontSizeTrait);

            AddTrait(typeof(InputFieldSymbol),
                     CreateAutoFontSizeTrait("Placeholder Auto Font Size", _placeholder, placeholderFontSizeTrait));

            // Setting the trait writes TMP_InputField's own text, which it redraws into the display
            // component and which is what EffectApplyValue reads.
            AddTrait(typeof(InputFieldSymbol), new TraitAnonymous<string>("Text", () => _inputField.text, value => _inputField.text = value));

            AddTrait(typeof(InputFieldSymbol),
                     new TraitAnonymous<Color32>("Text Color", () => _text.color, val => _text.color = (Color32) val, Color.black));

            // The main text uses the shared font size traits rather than the local helpers, so its
            // auto sizing follows TraitFontSizeAuto.
            AddTrait(typeof(InputFieldSymbol), new TraitFontSize(this, _text));
            AddTrait(typeof(InputFieldSymbol), new TraitFontSizeAuto(this, _text));

            AddTrait(typeof(InputFieldSymbol),
                     new TraitAnonymous<bool>("Is Interactable",
                                              () => _inputField.interactable,
                                              val => _inputField.interactable = val));

            // Each color trait reads one entry of the field's ColorBlock, with Color converting
            // implicitly to Color32. Each writes through a setter that replaces the whole block.
            _traitNormalColor = new TraitAnonymous<Color32>("Background Color",
                                                            () => _inputField.colors.normalColor,
                                                            SetNormalColor);
            _traitHighlightColor = new TraitAnonymous<Color32>("Highlight Color",
                                                               () => _inputField.colors.highlightedColor,
                                                               SetHighlightColor);
            _traitPressedColor = new TraitAnonymous<Color32>("Pressed Color",
                                                             () => _inputField.colors.pressedColor,
                                                             SetPressedColor);
            _traitSelectedColor = new TraitAnonymous<Color32>("Selected Color",
                                                              () => _inputField.colors.selectedColor,
                                                              SetSelectedColor);
            _traitDisabledColor = new TraitAnonymous<Color32>("Disabled Color",
                                                              () => _inputField.colors.disabledColor,
                                                              SetDisabledColor);

            AddTrait(typeof(InputFieldSymbol), _traitNormalColor);
            AddTrait(typeof(InputFieldSymbol), _traitHighlightColor);
            AddTrait(typeof(InputFieldSymbol), _traitPressedColor);
            AddTrait(typeof(InputFieldSymbol), _traitSelectedColor);
            AddTrait(typeof(InputFieldSymbol), _traitDisabledColor);

            // The causes and the effect find the TMP_InputField among the actor's children when
            // constructed, so they depend on the prefab instantiated above.
            AddCauseDefinition<CauseOnValueChanged>();
            AddCauseDefinition<CauseOnEndEdit>();

            AddEffectDefinition<EffectApplyValue>();
        }

        /// <summary>
        /// The lambdas capture textComponent, so the trait always reads and writes that component's
        /// live font size.
        /// </summary>
        private static TraitAnonymous<float> CreateFontSizeTrait(string label, TMP_Text textComponent)
        {
            return new TraitAnonymous<float>(label, () => textComponent.fontSize, value => textComponent.fontSize = value);
        }

        /// <summary>
        /// Turns auto sizing on at once with an 8 to 512 range and hides the fixed size trait,
        /// matching the trait's default of true. For example, a placeholder at size 36 stores 36
        /// here. Switching auto off shows the size trait again and writes 36 back; switching it on
        /// again first saves the current size value.
        /// </summary>
        private static TraitAnonymous<bool> CreateAutoFontSizeTrait(string label, TMP_Text textComponent, TraitAnonymous<float> fontSizeTrait)
        {
            var lastFontSize = textComponent.fontSize;
            textComponent.enableAutoSizing = true;
            textComponent.fontSizeMin      = 8f;
            textComponent.fontSizeMax      = 512f;
            fontSizeTrait.IsVisible        = false;

            return new TraitAnonymous<bool>(label,
                                            () => textComponent.enableAutoSizing,
                                            value =>
                                            {
                                                fontSizeTrait.IsVisible = !value;

                                                if (value)
                                                {
                                                    lastFontSize = fontSizeTrait.Value;
                                                }
                                                else if (lastFontSize > 0f)
                                                {
                                                    // A stored size of zero or less is skipped, so the
                                                    // component keeps whatever size it has.
                                                    fontSizeTrait.Value = lastFontSize;
                                                }

                                                // Set last, so the size trait is read or written
                                                // before auto sizing changes state.
                                                textComponent.enableAutoSizing = value;
                                            },
                                            true);
        }

        /// <summary>
        /// ColorBlock is a struct, so colors returns a copy. The entry is changed on that copy and
        /// the whole block is assigned back; editing _inputField.colors.normalColor in place would
        /// not compile. The four setters below follow the same pattern.
        /// </summary>
        private void SetNormalColor(Color32 color)
        {
            var colorBlock = _inputField.colors;
            colorBlock.normalColor = color;
            _inputField.colors     = colorBlock;
        }

        private void SetHighlightColor(Color32 color)
        {
            var colorBlock = _inputField.colors;
            colorBlock.highlightedColor = color;
            _inputField.colors          = colorBlock;
        }

        private void SetPressedColor(Color32 color)
        {
            var colorBlock = _inputField.colors;
            colorBlock.pressedColor = color;
            _inputField.colors      = colorBlock;
        }

        private void SetSelectedColor(Color32 color)
        {
            var colorBlock = _inputField.colors;
            colorBlock.selectedColor = color;
            _inputField.colors       = colorBlock;
        }

        private void SetDisabledColor(Color32 color)
        {
            var colorBlock = _inputField.colors;
            colorBlock.disabledColor = color;
            _inputField.colors       = colorBlock;
        }
    }

    /// <summary>
    /// Fires output 0 on each change the field reports through onValueChanged; the new string
    /// itself is not passed on.
    /// </summary>
    [Guid("ca586090-abed-4d0f-bbbb-730effc223da")]
    internal class CauseOnValueChanged : Cause
    {
        private readonly TMP_InputField _inputField;

        public CauseOnValueChanged(Spark spark) : base(spark)
        {
            _inputField = spark.Actor.GetCandidateComponentInChildren<TMP_InputField>();
            _inputField.onValueChanged.AddListener(Invoke);
        }

        private void Invoke(string value)
        {
            InvokeOutput(Spark, 0);
        }
    }

    /// <summary>
    /// Fires output 0 when the field reports that editing has ended; the edited string is ignored
    /// here.
    /// </summary>
    [Guid("e6ee1879-0ad0-40ec-888f-4a00e8760539")]
    internal class CauseOnEndEdit : Cause
    {
        private readonly TMP_InputField _inputField;

        public CauseOnEndEdit(Spark spark) : base(spark)
        {
            _inputField = spark.Actor.GetCandidateComponentInChildren<TMP_InputField>();
            _inputField.onEndEdit.AddListener(Invoke);
        }

        private void Invoke(string value)
        {
            InvokeOutput(Spark, 0);
        }
    }

    /// <summary>
    /// Copies the field's text into a chosen TextViewer at the moment the effect runs, not while
    /// the user types.
    /// </summary>
    [Guid("cb322134-8847-4c34-80ad-0b7329e7139e")]
    internal class EffectApplyValue : Effect
    {
        private readonly TMP_InputField _inputField;

        private TextViewer _text;

        /// <summary>
        /// The filter limits the Apply To choice to TextViewer sparks. OnEffect still checks the
        /// type, because the stored pointer is cast back at run time.
        /// </summary>
        public EffectApplyValue(Spark spark) : base(spark, 1,
                                                    new SparkFilterParam("Apply To", filteredSpark => filteredSpark is TextViewer))
        {
            _inputField = spark.Actor.GetCandidateComponentInChildren<TMP_InputField>();
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // A null or non-TextViewer target fails the pattern, logs an error and changes
            // nothing.
            if ((Spark)@params[0].GetValue<SparkPtr>() is not TextViewer textSpark)
            {
                LogUtility.LogError("Selected spark is not a TextViewer");
                return;
            }

            textSpark._textTrait.SetValue(_inputField.text);
        }
    }
}
