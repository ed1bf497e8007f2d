/*
 * Exposes a Unity Toggle on the actor as a symbol, adding label traits when a TextMeshProUGUI
 * child exists. Three causes are registered, all driven by the toggle's onValueChanged, and each
 * copies the new state into the public IsOn field. The base cause fires output 0 on every change.
 * The On and Off subclasses suppress output through the shared skipOutput flag.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive
{
    [DisplayName("Toggle")]
    public class ToggleSymbol : Symbol
    {
        public bool IsOn;
        public Toggle Toggle;
        public TextMeshProUGUI Label;

        protected override void Initialize()
        {
            base.Initialize();

            // Fields that are already assigned are kept; only missing ones are fetched or added.
            if (Toggle == null)
            {
                Toggle = Actor.GetOrAddComponent<Toggle>();
            }

            if (Label == null)
            {
                Label = Actor.GetCandidateComponentInChildren<TextMeshProUGUI>();
            }

            // With no label found, no label or font traits are registered.
            if (Label != null)
            {
                AddTrait(typeof(ToggleSymbol), new TraitAnonymous<string>("Label Text", () => Label.text, val => Label.text = val));
                AddTrait(typeof(ToggleSymbol), new TraitFontSize(this, Label));
                AddTrait(typeof(ToggleSymbol), new TraitFontSizeAuto(this, Label));
            }
            
            AddCauseDefinition<CauseOnToggleChanged>();
            AddCauseDefinition<CauseOnToggleOn>();
            AddCauseDefinition<CauseOnToggleOff>();
        }

        [Guid("BE769E90-2FC4-4773-B37F-E22E380C160C")]
        internal class CauseOnToggleChanged : Cause
        {
            protected readonly ToggleSymbol _toggleSpark;
            protected bool skipOutput;

            public CauseOnToggleChanged(Spark spark) : base(spark)
            {
                // Given any spark other than a ToggleSymbol, the constructor returns without
                // subscribing, so the cause never fires and _toggleSpark stays null.
                if (spark is not ToggleSymbol symbol)
                {
                    return;
                }
                _toggleSpark = symbol;
                _toggleSpark.Toggle.onValueChanged.AddListener(Invoke);
            }

            /// <summary>
            /// IsOn is updated even when output is skipped, so it tracks the toggle whichever cause
            /// is in use.
            /// </summary>
            protected virtual void Invoke(bool toggleValue)
            {
                _toggleSpark.IsOn = toggleValue;

                if (!skipOutput)
                {
                    InvokeOutput(Spark, 0);
                }
            }
        }

        [Guid("EF8F7250-595D-4B34-A9F8-50BC7A9BA8B9")]
        internal class CauseOnToggleOn : CauseOnToggleChanged
        {
            public CauseOnToggleOn(Spark spark) : base(spark) { }

            protected override void Invoke(bool toggleValue)
            {
                // Switching on passes true, so skipOutput becomes false and output fires;
                // switching off passes false and output is suppressed. The flag is rewritten on
                // each call, before the base method reads it.
                skipOutput = !toggleValue;
                base.Invoke(toggleValue);
            }
        }

        [Guid("F3E23B08-AE30-4421-91BF-9B6239D1ACE1")]
        internal class CauseOnToggleOff : CauseOnToggleChanged
        {
            public CauseOnToggleOff(Spark spark) : base(spark) { }

            protected override void Invoke(bool toggleValue)
            {
                // The reverse of CauseOnToggleOn: true suppresses output, false lets it through.
                skipOutput = toggleValue;
                base.Invoke(toggleValue);
            }
        }
    }
}
