using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Unity component that displays a developer note in the Inspector window.
    /// Add to GameObjects to provide context or reminders to developers.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Tools/Inspector Note")]
    public sealed class InspectorNote : MonoBehaviour
    {
        /// <summary>
        /// Categorizes the type of note for visual distinction.
        /// </summary>
        public enum NoteCategory
        {
            Info,
            Warning,
            ToDo,
            FixMe,
            Important,
            Temporary
        }
        
        /// <summary>
        /// Serialized so the category persists with the scene or prefab; exposed read-only for
        /// Inspector drawing code.
        /// </summary>
        [SerializeField]
        private NoteCategory _category;
        public NoteCategory Category => _category;
        
        /// <summary>
        /// Read-only accessor; the note text is only edited through the serialized field in the
        /// Inspector.
        /// </summary>
        public string NoteText => _noteText;
        
        /// <summary>
        /// The text content of the note. Supports multiple lines.
        /// Displayed in a multi-line text area in the Inspector.
        /// </summary>
        [SerializeField, TextArea(minLines: 4, maxLines: 12)]
        private string _noteText = "Enter note...";
    }
}
