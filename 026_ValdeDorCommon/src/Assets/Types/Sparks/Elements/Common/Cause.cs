using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common
{
    /// <summary>
    /// A behavior with output slots. Firing a slot runs every effect registered to it, in the order
    /// they were registered.
    /// </summary>
    public abstract class Cause : Behavior, ICause
    {
        /// <summary>
        /// Raised when a slot starts firing, before its effects run.
        /// </summary>
        public static event Action<Cause, int, ISpark> OutputDispatchStarted;

        /// <summary>
        /// Raised when a slot has fired, after its effects ran; always pairs with OutputDispatchStarted.
        /// </summary>
        public static event Action<Cause, int, ISpark> OutputInvoked;

        private readonly ObservableCollection<ObservableCollection<IEffect>> _outputs = new ObservableCollection<ObservableCollection<IEffect>>();
        private readonly List<string> _outputTooltips = new List<string>();

        #region Properties

        public NestedReadOnlyObservableCollection<IEffect> Outputs { get; }

        public IReadOnlyList<string> OutputTooltips => _outputTooltips;

        /// <summary>
        /// True unless the behavior is still loading what it needs (false) or failed to (null).
        /// </summary>
        public bool? IsInitialized { get; set; } = true;

        #endregion Properties

        #region Constructor(s)

        protected Cause(ISpark spark) : this(spark, null, 1) { /* no action */ }
        protected Cause(ISpark spark, string name) : this(spark, name, 1) { /* no action */ }
        protected Cause(ISpark spark, int numOutputs) : this(spark, null, numOutputs) { /* no action */ }
        protected Cause(ISpark spark, params Param[] @params) : this(spark, null, 1, @params) { /* no action */ }
        protected Cause(ISpark spark, string name, params Param[] @params) : this(spark, name, 1, @params) { /* no action */ }
        protected Cause(ISpark spark, int numOutputs, params Param[] @params) : this(spark, null, numOutputs, @params) { /* no action */ }
        protected Cause(ISpark spark, string name, int numOutputs) : this(spark, name, numOutputs, Array.Empty<Param>()) { /* no action */ }

        protected Cause(ISpark spark, string name, int numOutputs, params Param[] @params) : base(spark, name, @params)
        {
            Outputs = new NestedReadOnlyObservableCollection<IEffect>(_outputs);
            for (var i = 0; i < numOutputs; i++)
            {
                AddOutput();
            }
        }

        #endregion Constructor(s)

        public static Cause CreateInstance(Type causeType, Spark spark, string name = null)
        {
            return CreateBehavior<Cause>(causeType, spark, name);
        }

        /// <summary>
        /// Builds a behavior of the given type for the spark; null (with an error logged) when the
        /// type is not a TBehavior or its constructor fails.
        /// </summary>
        protected static TBehavior CreateBehavior<TBehavior>(Type behaviorType, Spark spark, string name) where TBehavior : Cause
        {
            if (!typeof(TBehavior).IsAssignableFrom(behaviorType))
            {
                LogUtility.LogError($"You are trying to create an instance of {behaviorType} as a {typeof(TBehavior).Name}, but it doesn't inherit {typeof(TBehavior).Name}.");
                return null;
            }

            try
            {
                // A named definition needs a constructor taking the name; otherwise the name is
                // the type's own.
                if (behaviorType.GetConstructor(new Type[] { typeof(Spark), typeof(string) }) != null ||
                    behaviorType.GetConstructor(new Type[] { typeof(ISpark), typeof(string) }) != null)
                {
                    return Activator.CreateInstance(behaviorType, spark, name) as TBehavior;
                }

                return Activator.CreateInstance(behaviorType, spark) as TBehavior;
            }
            catch (Exception ex)
            {
                Debug.LogError($"Failed to instantiate {behaviorType} for {spark}\n{ex}");
                return null;
            }
        }

        #region Outputs

        /// <summary>
        /// Adds an empty slot at the end and returns its index.
        /// </summary>
        public int AddOutput()
        {
            _outputs.Add(new ObservableCollection<IEffect>());
            _outputTooltips.Add(string.Empty);
            return _outputs.Count - 1;
        }

        public void RemoveOutput(int index)
        {
            _outputs.RemoveAt(index);
            _outputTooltips.RemoveAt(index);
        }

        public void SetTooltip(int index, string tooltip)
        {
            while (_outputTooltips.Count <= index)
            {
                _outputTooltips.Add(string.Empty);
            }

            _outputTooltips[index] = tooltip;
        }

        /// <summary>
        /// Links an effect to a slot; an effect already in the slot is not added twice.
        /// </summary>
        public void Register(IEffect effect, int outputIndex)
        {
            var slot = _outputs[outputIndex];
            if (!slot.Contains(effect))
            {
                slot.Add(effect);
            }
        }

        public bool Unregister(IEffect effect, int outputIndex)
        {
            return _outputs[outputIndex].Remove(effect);
        }

        public void UnregisterAll()
        {
            foreach (var slot in _outputs)
            {
                for (var i = slot.Count - 1; i >= 0; i--)
                {
                    slot.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Points every link to an effect with this instance GUID at the given effect, in place.
        /// </summary>
        public void SwapOutputRegistration(Guid guidInstance, IEffect effect)
        {
            foreach (var slot in _outputs)
            {
                for (var i = 0; i < slot.Count; i++)
                {
                    if (slot[i].GuidInstance == guidInstance && slot[i] != effect)
                    {
                        slot[i] = effect;
                    }
                }
            }
        }

        #endregion Outputs

        #region Invoke

        /// <summary>
        /// Fires a slot: each registered effect runs with the invoker. Nothing fires while behaviors
        /// are frozen, the owner is suspended or the execution gate refuses this behavior.
        /// </summary>
        protected void InvokeOutput(ISpark invoker, int idx = 0)
        {
            if (Singleton<StateData>.Instance.BehaviorsFrozen || IsOwnerBehaviorExecutionSuspended || !BehaviorExecutionGate.CanExecute(this))
            {
                return;
            }

            OutputDispatchStarted?.Invoke(this, idx, invoker);
            try
            {
                // A snapshot, so effects that relink this slot while running do not disturb the loop.
                foreach (var effect in _outputs[idx].ToArray())
                {
                    effect.InvokeInput(invoker);
                }
            }
            finally
            {
                OutputInvoked?.Invoke(this, idx, invoker);
            }
        }

        /// <summary>
        /// Fires a slot from work started earlier; dropped once the session of that work has ended.
        /// </summary>
        protected void InvokeOutput(ISpark invoker, CancellationToken executionToken, int idx = 0)
        {
            if (executionToken.IsCancellationRequested)
            {
                return;
            }

            InvokeOutput(invoker, idx);
        }

        /// <summary>
        /// As above, and the slot fires in the execution context captured when the work started.
        /// </summary>
        protected void InvokeOutput(ISpark invoker, CancellationToken executionToken, BehaviorExecutionContext executionContext, int idx = 0)
        {
            if (executionToken.IsCancellationRequested)
            {
                return;
            }

            BehaviorExecutionSession.RunInContext(executionContext, () => InvokeOutput(invoker, idx));
        }

        #endregion Invoke

        public new class Json : Behavior.Json
        {
            public Guid GuidInstance = Guid.Empty;
            public List<List<Guid>> Effects = new List<List<Guid>>();

            public Json() : base() { /* no action */ }

            public Json(ICause cause) : base(cause)
            {
                GuidInstance = cause.GuidInstance;
                Effects = cause.Outputs.value.Select(slot => slot.Select(effect => effect.GuidInstance).ToList()).ToList();
            }

            /// <summary>
            /// Restores the instance GUID and the parameters; links are made by the spark's
            /// ConnectEffects once every behavior exists.
            /// </summary>
            public void Apply(ICause cause)
            {
                Apply((IBehavior)cause);
            }

            public override void Apply(IBehavior behavior)
            {
                if (behavior is Behavior restored)
                {
                    restored.GuidInstance = GuidInstance;
                }

                base.Apply(behavior);
            }
        }
    }
}
