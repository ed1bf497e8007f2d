/*
 * A free-text note placed on the chapter canvas or inside a sub-graph. It can be found through its
 * text and reports text edits through PropertyChanged.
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
    public class Comment : IGuid, System.ComponentModel.INotifyPropertyChanged,
        IChild<ChapterUI>,
        IChild<SubGraph>,
        IMatchable, IPosition2d
    {
        public Vector2 Position { get; set; }
        public ChapterUI Chapter { get; set; }
        public SubGraph SubGraph { get; set; }

        private string text;

        public Guid Guid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Setting the same text again raises no event. CallerMemberName makes the event name
        /// "Value".
        /// </summary>
        public string Value
        {
            get
            {
                return text;
            }
            set
            {
                SetField(ref text, value);
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns false and raises nothing when the new value equals the old one under the type's
        /// default comparer.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            return true;
        }

        ChapterUI IChild<ChapterUI>.Parent { get => Chapter; set => Chapter = value; }
        SubGraph IChild<SubGraph>.Parent { get => SubGraph; set => SubGraph = value; }

        /// <summary>
        /// Yields the text as the only keyword, even when the text is null.
        /// </summary>
        public IEnumerable<string> GetKeywords()
        {
            yield return Value;
        }

        /// <summary>
        /// The copy shares Guid, parent references and PropertyChanged subscribers with the source,
        /// because MemberwiseClone copies fields as they are.
        /// </summary>
        public Comment ShallowCopy()
        {
            return MemberwiseClone() as Comment;
        }
    }
}
