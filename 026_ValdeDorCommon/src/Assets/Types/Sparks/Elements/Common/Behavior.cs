using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common
{
    /// <summary>
    /// Base of every cause, effect and modifier: its identity on the spark, its parameters and its
    /// validation status.
    /// </summary>
    public abstract class Behavior : IBehavior, IName, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// New behaviors get a fresh GUID; restoring from JSON puts back the saved one.
        /// </summary>
        public Guid GuidInstance { get; internal set; } = Guid.NewGuid();

        /// <summary>
        /// The definition name, or the type's display name when none was given.
        /// </summary>
        public string Name { get; }

        public ISpark Spark { get; }

        public bool Enabled
        {
            get => _enabled;
            set => SetField(ref _enabled, value);
        }

        public BehaviorValidationSeverity ValidationSeverity
        {
            get => _validationSeverity;
            private set => SetField(ref _validationSeverity, value);
        }

        public string ErrorReason
        {
            get => _errorReason;
            private set => SetField(ref _errorReason, value);
        }

        /// <summary>
        /// True while the owning spark has its behaviors halted.
        /// </summary>
        protected bool IsOwnerBehaviorExecutionSuspended => (Spark as Spark)?.IsBehaviorExecutionSuspended ?? false;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Properties

        private Param[] _params;
        private bool _enabled = true;
        private BehaviorValidationSeverity _validationSeverity = BehaviorValidationSeverity.None;
        private string _errorReason = string.Empty;

        #region Constructor

        protected Behavior(ISpark spark, string name, Param[] @params)
        {
            Spark = spark;
            Name = name ?? DisplayNameUtility.GetDisplayName(GetType());
            _params = @params ?? Array.Empty<Param>();
        }

        #endregion Constructor

        #region Public Methods

        public Param[] GetParams()
        {
            return _params;
        }

        public void SetValidationStatus(BehaviorValidationSeverity severity, string message = "")
        {
            ValidationSeverity = severity;
            ErrorReason = message ?? string.Empty;
        }

        public virtual void Destroy() { /* no action */ }

        #endregion Public Methods

        #region Protected Methods

        protected void AddParam(Param param)
        {
            AddParams(param);
        }

        protected void AddParams(params Param[] @params)
        {
            var combined = new Param[_params.Length + @params.Length];
            _params.CopyTo(combined, 0);
            @params.CopyTo(combined, _params.Length);
            _params = combined;
        }

        #endregion Protected Methods

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Saved form of a behavior: which definition it is and its parameter values by label.
        /// </summary>
        public class Json
        {
            public Guid GuidDefinition = Guid.Empty;
            public string Name = string.Empty;
            public Dictionary<string, string> Params = new Dictionary<string, string>();

            public Json() { /* no action */ }

            public Json(IBehavior behavior)
            {
                GuidAttribute.TryGet(behavior.GetType(), out GuidDefinition);
                Name = behavior.Name;
                foreach (var param in behavior.GetParams())
                {
                    Params[param.Label] = param.ToJson();
                }
            }

            /// <summary>
            /// Saved values go to the parameters with the same (or a former) label; saved labels
            /// the behavior no longer has are passed over.
            /// </summary>
            public virtual void Apply(IBehavior behavior)
            {
                var parameters = behavior.GetParams();
                foreach (var pair in Params)
                {
                    parameters.FindByLabel(pair.Key)?.FromJson(pair.Value);
                }
            }

            /// <summary>
            /// A copy in which every spark GUID of the map is replaced by its new spark, so that
            /// parameters pointing at sparks follow a move to other sparks.
            /// </summary>
            public Json RetargetToNewBehaviorJson(Dictionary<Guid, Guid> sparkRetargetingMap)
            {
                var text = JsonConvert.SerializeObject(this);
                AssetCloneUtilities.ReplaceGuids(ref text, sparkRetargetingMap);
                return (Json)JsonConvert.DeserializeObject(text, GetType());
            }
        }
    }
}
