/*
 * A named group on the chapter canvas that owns behavior nodes and comments and can stand for a
 * step. Name, Kind, StepId and StepDisplayIndex raise PropertyChanged only when the value actually
 * changes. The sub-graph counts as a step only when both its kind and its step id say so. Being a
 * step also adds step words to its search keywords, which otherwise gather its own name and every
 * keyword of its children.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;


namespace ValdeDor.Builder.UI
{
    [Serializable]
    public class SubGraph : System.ComponentModel.INotifyPropertyChanged, IGuid,
        IChild<ChapterUI>,
        IParent<BehaviorUI>,
        IParent<Comment>,
        IMatchable, IPosition2d
    {
        private SubGraphKinds _kind;
        private int _stepDisplayIndex;

        public Vector2 Position { get; set; }

        public ChapterUI Chapter { get; set; }

        private string name = "New Sub Graph";

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                SetField(ref name, value);
            }
        }

        public SubGraphKinds Kind
        {
            get
            {
                return _kind;
            }
            set
            {
                SetField(ref _kind, value);
            }
        }

        private Guid _stepId = Guid.Empty;

        public Guid StepId
        {
            get
            {
                return _stepId;
            }
            set
            {
                SetField(ref _stepId, value);
            }
        }

        public int StepDisplayIndex
        {
            get
            {
                return _stepDisplayIndex;
            }
            set
            {
                SetField(ref _stepDisplayIndex, value);
            }
        }

        /// <summary>
        /// Both conditions must hold. A Step kind with an empty StepId, or a set StepId on another
        /// kind, is not a step sub-graph.
        /// </summary>
        public bool IsStepSubGraph => Kind == SubGraphKinds.Step && StepId != Guid.Empty;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Uses the same equality check as Comment. CallerMemberName fills in the property name,
        /// for example "StepId".
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            return true;
        }

        public ClearableObservableCollection<BehaviorUI> Behaviors { get; } = new();
        public ClearableObservableCollection<Comment> Comments { get; } = new();

        public Guid Guid { get; set; } = Guid.NewGuid();

        ChapterUI IChild<ChapterUI>.Parent { get => Chapter; set => Chapter = value; }

        ICollection<BehaviorUI> IParent<BehaviorUI>.Children => Behaviors;

        ICollection<Comment> IParent<Comment>.Children => Comments;

        public IEnumerable<string> GetKeywords()
        {
            yield return name;

            if (IsStepSubGraph)
            {
                yield return "Step";
                yield return StepId.ToString();
            }

            foreach (var behaviorUI in Behaviors)
            {
                foreach (string keyword in behaviorUI.GetKeywords())
                {
                    yield return keyword;
                }
            }
            foreach (var comment in Comments)
            {
                foreach (string keyword in comment.GetKeywords())
                {
                    yield return keyword;
                }
            }
        }
    }
}
