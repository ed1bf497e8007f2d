/*
 * Puts a Unity UI Button on the symbol's actor and exposes its label text, font size, interactable
 * flag, five state colors and localization as traits. It also provides a pressed cause and a
 * set-interactable effect. Initialize uses a label that is already assigned or finds one among the
 * children, then gets or adds the Button, turns off its navigation and registers the traits. The
 * color traits read from the button's ColorBlock and write through the private setters. The nested
 * cause and effect look up the Button on the spark's actor themselves, so they act on the
 * component Initialize set up.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive
{
    using System;
    using ValdeDor.Common.Architecture.Entities;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Utilities;
    using TMPro;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;
    using UnityEngine.UI.Extensions;

    [DisplayName("Button")]
    public class ButtonSymbol : Symbol
    {
        /// <summary>
        /// May be set before Initialize runs, as a subclass does; otherwise Initialize searches the
        /// actor's children for one.
        /// </summary>
        public TextMeshProUGUI Label;
        /// <summary>
        /// Protected so a subclass can create it early; GetOrAddComponent in Initialize then
        /// returns that same Button instead of adding a second.
        /// </summary>
        protected Button _button;

        /// <summary>
        /// Each color trait mirrors one entry of _button.colors, so a ColorBlock change made
        /// elsewhere also shows in what these traits report.
        /// </summary>
        private TraitAnonymous<Color32> _traitHighlightColor;
        private TraitAnonymous<Color32> _traitNormalColor;
        private TraitAnonymous<Color32> _traitPressedColor;
        private TraitAnonymous<Color32> _traitSelectedColor;
        private TraitAnonymous<Color32> _traitDisabledColor;

        protected override void Initialize()
        {
            base.Initialize();
            if (Label == null)
            {
                Label = Actor.GetCandidateComponentInChildren<TextMeshProUGUI>();

                // Black is applied only to a label found here; a label assigned beforehand keeps
                // its own color.
                if (Label != null)
                {
                    Label.color = Color.black;
                }
            }



            if (Label != null)
            {
                // The getter and setter read Label when called, not when registered, so they
                // follow any later reassignment of the field.
                AddTrait(typeof(ButtonSymbol), new TraitAnonymous<string>(label: "Label Text", delGet: () => { return Label.text; }, delSet: (string val) => { Label.text = val; }));
            }




            _button = Actor.GetOrAddComponent<Button>();
            // Navigation is a struct, so the copy is edited and assigned back; mode None keeps the
            // button out of automatic navigation between selectables.
            var nav = _button.navigation;
            nav.mode = Navigation.Mode.None;
            _button.navigation = nav;


            // Added whether or not a label was found, unlike the label text and text color traits.
            AddTrait(typeof(ButtonSymbol), new TraitFontSize(this, Label));
            AddTrait(typeof(ButtonSymbol), new TraitFontSizeAuto(this, Label));

            AddTrait(typeof(ButtonSymbol), new TraitAnonymous<bool>(label: "Is Interactable", delGet: () => { return _button.interactable; }, delSet: (bool val) => { _button.interactable = val; }));

            _traitNormalColor = new TraitAnonymous<Color32>(label: "Background Color", delGet: () => { return _button.colors.normalColor; }, delSet: SetNormalColor);
            _traitHighlightColor = new TraitAnonymous<Color32>(label: "Highlight Color", delGet: () => { return _button.colors.highlightedColor; }, delSet: SetHighlightColor);
            _traitPressedColor = new TraitAnonymous<Color32>(label: "Pressed Color", delGet: () => { return _button.colors.pressedColor; }, delSet: SetPressedColor);
            _traitSelectedColor = new TraitAnonymous<Color32>(label: "Selected Color", delGet: () => { return _button.colors.selectedColor; }, delSet: SetSelectedColor);
            _traitDisabledColor = new TraitAnonymous<Color32>(label: "Disabled Color", delGet: () => { return _button.colors.disabledColor; }, delSet: SetDisabledColor);
            AddTrait(typeof(ButtonSymbol), _traitNormalColor);
            AddTrait(typeof(ButtonSymbol), _traitHighlightColor);
            AddTrait(typeof(ButtonSymbol), _traitPressedColor);
            AddTrait(typeof(ButtonSymbol), _traitSelectedColor);
            AddTrait(typeof(ButtonSymbol), _traitDisabledColor);
            AddTrait(typeof(ButtonSymbol), new TraitLocalization(this));
            AddTrait(typeof(ButtonSymbol), new TraitLocalizationRequiresUpdate());

            if (Label != null)
            {
                // Its initial value matches the black given to a found label above.
                AddTrait(typeof(ButtonSymbol), new TraitAnonymous<Color32>(label: "Text Color", delGet: () => { return Label.color; }, delSet: (Color32 val) => { Label.color = val; }, initialValue: Color.black));
            }


            AddCauseDefinition<CauseOnButtonPressed>();
            AddEffectDefinition<EffectSetInteractable>();
        }
        /// <summary>
        /// ColorBlock is a struct returned by value, so each setter copies it, changes one field
        /// and assigns it back; editing the copy alone would not reach the button.
        /// </summary>
        private void SetNormalColor(Color32 color)
        {
            var colors = _button.colors;
            colors.normalColor = color;
            _button.colors = colors;
        }
        private void SetHighlightColor(Color32 color)
        {
            var colors = _button.colors;
            colors.highlightedColor = color;
            _button.colors = colors;
        }
        private void SetPressedColor(Color32 color)
        {
            var colors = _button.colors;
            colors.pressedColor = color;
            _button.colors = colors;
        }
        private void SetSelectedColor(Color32 color)
        {
            var colors = _button.colors;
            colors.selectedColor = color;
            _button.colors = colors;
        }
        private void SetDisabledColor(Color32 color)
        {
            var colors = _button.colors;
            colors.disabledColor = color;
            _button.colors = colors;
        }


        /// <summary>
        /// Fires output 0 whenever the button's onClick event is raised, whether by a click or by
        /// code invoking onClick.
        /// </summary>
        [Guid("2783489f-1da2-4537-b97b-456478309560")]
        internal class CauseOnButtonPressed : Cause
        {
            private readonly Button _button;
            public CauseOnButtonPressed(Spark spark) : base(spark)
            {
                _button = spark.Actor.GetOrAddComponent<Button>();

                // Removing before adding keeps this instance's handler registered at most once on
                // onClick.
                _button.onClick.RemoveListener(Invoke);
                _button.onClick.AddListener(Invoke);
            }
            private void Invoke()
            {
                InvokeOutput(Spark, 0);
            }
        }

        [Guid("fd92cdf0-9882-4714-ac36-ed14166ebedd")]
        internal class EffectSetInteractable : Effect
        {
            private readonly Button _button;
            /// <summary>
            /// Takes one bool parameter, defaulting to false, that is applied to the button when
            /// the effect fires.
            /// </summary>
            public EffectSetInteractable(Spark spark) : base(spark, 1, new Param<bool>("Is Interactable", false, "Should this button be interactable after this effect fires?"))
            {
                _button = spark.Actor.GetOrAddComponent<Button>();
            }
            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                _button.interactable = @params[0].GetValue<bool>();

                // Output 0 fires after the flag is set, so the next step sees the new interactable
                // state.
                InvokeOutput(Spark, 0);
            }
        }

        /// <summary>
        /// Label must be non-null here; unlike Initialize, these methods do not check for a missing
        /// label.
        /// </summary>
        public void SetText(string value)
        {
            Label.text = value;
        }
        public string GetText()
        {
            return Label.text;
        }
    }

}
