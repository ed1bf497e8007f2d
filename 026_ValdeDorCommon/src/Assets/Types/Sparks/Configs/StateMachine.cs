/*
 * Holds one non-negative integer state that a spark graph can read and change. Effects jump to a
 * given id, step it up or down, or branch on whether it equals an id. Each OnState cause fires
 * when the state changes to its own id. All changes go through the Id setter, which clamps at zero
 * and invokes OnStateChange only on a real change. When play mode turns on or a chapter change
 * finishes while this config is in the selected chapter, each handler fires OnStateChange at most
 * once and then unsubscribes, so causes matching the starting state run.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class StateMachine : Config
    {
        #region Public Vars

        public int CurrentStateId => Id;

        #endregion Public Vars

        #region Callbacks

        /// <summary>
        /// Invoked on each change of Id and at play start; every OnState cause subscribes to it.
        /// </summary>
        Action OnStateChange;

        #endregion Callbacks

        #region Private Vars

        /// <summary>
        /// Starts at 0, the initial state.
        /// </summary>
        int _id;

        #endregion Private Vars

        #region Accessors

        int Id
        {
            get => _id;
            set
            {
                // Negatives clamp to 0, so Go to State with -3 sets 0.
                var potentialValue = Math.Max(value, 0);
                // An equal value returns early, so going to the current state triggers no OnState
                // causes.
                if (_id == potentialValue)
                    return;

                _id = potentialValue;
                OnStateChange?.Invoke();
            }
        }

        #endregion Accessors

        #region Init

        protected override void Initialize()
        {
            base.Initialize();

            RemoveEffectDefinition<EffectModify>();

            AddCauseDefinition<OnState>();

            AddEffectDefinition<StateGoto>();
            AddEffectDefinition<StateNext>();
            AddEffectDefinition<StatePrev>();
            AddEffectDefinition<StateIfIs>();

            // Both subscriptions are removed again in DeInitialize; removing a handler that
            // already unsubscribed itself does nothing.
            Singleton<StateData>.Instance.OnPlayModeChanged += OnPlayModeChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnChapterStart;
        }

        protected override void DeInitialize()
        {
            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPlayModeChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterStart;
        }
        
        private void OnChapterStart(object sender, Chapter e)
        {
            // Chapter changes outside this config's chapter, or while not playing, are ignored and
            // leave the subscription in place.
            if (!IsInSelectedChapter)
                return;

            if (!Singleton<StateData>.Instance.PlayModeActive)
                return;

            // Unsubscribes before firing, so later chapter changes don't fire the starting state
            // again.
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterStart;

            OnStateChange?.Invoke();
        }

        private void OnPlayModeChanged(object sender, bool e)
        {
            if (!IsInSelectedChapter)
                return;
            
            if (!Singleton<StateData>.Instance.PlayModeActive)
                return;

            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPlayModeChanged;
            
            OnStateChange?.Invoke();
        }
        #endregion Init

        #region Causes

        [Guid("154a6e9c-e616-4f7f-84cc-9c5a8bc82f42")]
        class OnState : Cause
        {
            readonly StateMachine _spark;

            public OnState(ISpark spark) : base(spark, 1, new Param<int>("State Id"))
            {
                _spark = spark as StateMachine;

                _spark.OnStateChange += OnStateChange;
            }

            void OnStateChange()
            {
                // Compares the parameter with the current id on each change; with State Id 2, Next
                // State from 1 fires this output.
                if (GetParams()[0].GetValue<int>() == _spark.Id) InvokeOutput(Spark, 0);
            }
        }

        #endregion Causes

        #region Effects

        /// <summary>
        /// Output indices used by StateIfIs.
        /// </summary>
        const int TRUE_OUTPUT_INDEX = 0;
        const int FALSE_OUTPUT_INDEX = 1;
        const int OUTPUT_COUNT = 2;

        [Guid("4422163e-9ea6-457f-a804-6a0eeff1bacb")]
        [DisplayName("If State is")]
        class StateIfIs : Effect
        {
            readonly StateMachine _spark;

            public StateIfIs(ISpark spark) : base(spark, OUTPUT_COUNT, new Param<int>("State Id"))
            {
                _spark = spark as StateMachine;

                SetTooltip(TRUE_OUTPUT_INDEX, "True");
                SetTooltip(FALSE_OUTPUT_INDEX, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Output 0 when the current id equals the parameter, output 1 otherwise.
                int outputIndex = _spark.Id == @params[0].GetValue<int>() ? TRUE_OUTPUT_INDEX : FALSE_OUTPUT_INDEX;
                InvokeOutput(invoker, outputIndex);
            }
        }

        [Guid("fa710dfe-dcde-4387-87bb-0fab6220e94c")]
        [DisplayName("Go to State")]
        class StateGoto : Effect
        {
            readonly StateMachine _spark;

            public StateGoto(ISpark spark) : base(spark, 1, new Param<int>("State Id"))
            {
                _spark = spark as StateMachine;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                _spark.Id = @params[0].GetValue<int>();
                // The output fires even when the id did not change.
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("2cd544d8-fa58-4ac9-baba-524b81c29049")]
        [DisplayName("Next State")]
        class StateNext : Effect
        {
            readonly StateMachine _spark;

            public StateNext(ISpark spark) : base(spark, 1)
            {
                _spark = spark as StateMachine;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // The increment goes through the setter, so it raises OnStateChange and fires any
                // OnState matching the new id.
                _spark.Id++;
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("f816ccb0-475e-49d8-9216-2dc18bc06c8b")]
        [DisplayName("Previous State")]
        class StatePrev : Effect
        {
            readonly StateMachine _spark;

            public StatePrev(ISpark spark) : base(spark, 1)
            {
                _spark = spark as StateMachine;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // At state 0 the clamp keeps 0 and raises no change, but output 0 still fires.
                _spark.Id--;
                InvokeOutput(invoker, 0);
            }
        }

        #endregion Effects
    }
}
