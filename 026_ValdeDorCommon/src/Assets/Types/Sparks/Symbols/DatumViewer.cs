/*
 * Shows a Datum's value as text: the Datum trait picks which Datum is tracked, and an update hook
 * polls it each frame and rewrites the text when the value moves. The selection is re-read from
 * the trait after every chapter change, and the hook removes itself once the actor has existed and
 * then gone.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Debug = UnityEngine.Debug;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    //Use the Symbol called "Number" with a "Datum Viewer" logic core for similar functionality
    [DisplayName("Number Viewer")]
    public class DatumViewer : TextViewer
    {
        private string Text { get => _textTrait.Value; set => _textTrait.Value = value; }

        #region Tracking Datums
        private Datum _datumTracked = null;
        private TraitAnonymous<DatumPtr> _datumTrait;

        protected override void Initialize()
        {
            base.Initialize();
            
            NameInstance = DisplayNameUtility.GetDisplayName(GetType(), NameInstance);

            // Placeholder text, hidden from editing, until the first poll replaces it.
            _textTrait.Value = "###";
            _textTrait.IsVisible = false;

            // Writing the trait switches the tracked Datum right away.
            _datumTrait = new TraitAnonymous<DatumPtr>("Datum", (value) =>
            {
                _datumTracked = (Datum)value;
            });

            AddTrait(typeof(DatumViewer), _datumTrait);

            this.AddEffectDefinition<EffectUpdate>();
            this.RemoveEffectDefinition<EffectChangeText>();
            this.RemoveEffectDefinition<EffectAddValueToTextNumber>();
            this.RemoveEffectDefinition<EffectChangeNumberOverTime>();

            AssetCache.Instance.OnSelectedChapterChangeDone -= OnChapterChangeDone;
            AssetCache.Instance.OnSelectedChapterChangeDone += OnChapterChangeDone;

            // The hook is added before the actor is known; _actorSeen keeps it from removing
            // itself on a null actor until the actor has been seen at least once.
            _actorSeen = false;
            Lifecycle.OnUpdate(CheckDatumTrackedChanged);

            // Re-reads the trait after a chapter change, so the tracked Datum follows whatever the
            // pointer resolves to then.
            void OnChapterChangeDone(object o, Chapter chapter)
            {
                _datumTracked = (Datum)_datumTrait.Value;
            }
        }

        /// <summary>
        /// The update hook is removed by the check itself once the Actor is gone, and otherwise
        /// when the finalizer runs.
        /// </summary>
        ~DatumViewer()
        {
            Lifecycle.OnUpdateRemove(CheckDatumTrackedChanged);
        }

        /// <summary>
        /// float.MinValue makes the first poll always differ, so for a Datum holding 3 the text
        /// becomes "3" on the first frame.
        /// </summary>
        float _value = float.MinValue;
        private bool _actorSeen;
        private void CheckDatumTrackedChanged()
        {
            if (Actor == null)
            {
                if (_actorSeen)
                {
                    Lifecycle.OnUpdateRemove(CheckDatumTrackedChanged);
                }
                return;
            }
            _actorSeen = true;

            if (_datumTracked == null)
            {
                return;
            }

            var difference = Math.Abs(_value - _datumTracked.Value);
            // Changes of 0.001 or less are ignored: moving from 3 to 3.0005 leaves the text,
            // moving to 3.01 rewrites it.
            if (difference > 0.001f)
            {
                _value = _datumTracked.Value;
                _textTrait.Value = _value.ToString();
            }
        }
        #endregion


        [Deprecated("Use the Number trait instead.")]
        [Guid("a8305f26-86a5-4c21-a7fd-2642ea33f616")]
        class EffectUpdate : Effect
        {
            private DatumViewer _spark;
            public EffectUpdate(ISpark spark) : base(spark, 1)
            {
                _spark = spark as DatumViewer;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                if (invoker is Datum datumInvoker)
                {
                    // Writes the invoking Datum's value without rounding; any other invoker only
                    // logs a warning before the output fires.
                    _spark.Text = $"{datumInvoker.Value}";
                }
                else
                {
                    Debug.LogWarning("DatumViewer::Update must be invoked by Datum::Updated");
                }

                InvokeOutput(invoker, 0);
            }
        }
    }
}
