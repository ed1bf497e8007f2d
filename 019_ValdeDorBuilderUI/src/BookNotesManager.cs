/*
 * Manages the notes panel: a dropdown chooses a note from BookNotesData, an input field shows and
 * edits its text, and buttons add or remove notes. OnEnable connects the controls and the data
 * change event and then refreshes once; OnDisable disconnects the same handlers. Every add, remove
 * and text edit runs as a command recorded with UndoManager. InsertNote and RemoveNote raise
 * OnBookNotesChanged, so the dropdown is rebuilt after each change, including undo and redo.
 * Typing restarts a delayed save, and ending the edit saves at once. _currentState (Empty, Adding,
 * Editing) decides which controls are enabled.
 */
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI
{
    public class BookNotesManager : MonoBehaviour
    {
        #region Serialized Variables

        [SerializeField]
        GameObject _panelAddNote = null;
        [SerializeField]
        TMPro.TMP_InputField _inputTextName = null;
        [SerializeField]
        TMPro.TMP_InputField _inputTextNote = null;
        [SerializeField]
        TMPro.TMP_Dropdown _dropdownNotes = null;
        [SerializeField]
        Button _buttonAdd = null;
        [SerializeField]
        Button _buttonAddCancel = null;
        [SerializeField]
        Button _buttonCreateNote = null;
        [SerializeField]
        Button _buttonRemove = null;

        #endregion

        #region Variables

        const string PROMPT_ADD_A_NOTE = "Add a note...";
        /// <summary>
        /// Seconds without typing before the text is saved; each change restarts the wait.
        /// </summary>
        const float DELAY_UPDATENOTE = 4f;

        public enum NotesState
        {
            Empty, Adding, Editing,
        }

        NotesState _currentState = NotesState.Empty;
        /// <summary>
        /// The selection from before Adding, which AddNoteCancel brings back.
        /// </summary>
        int _currentNoteIndex = 0;
        /// <summary>
        /// Set while the remove dialog is open, so a second click does not open another dialog.
        /// </summary>
        bool _isRemovingNote = false;

        Coroutine _updateNoteCoroutine = null;
        /// <summary>
        /// The text last loaded or saved for the selected note; UpdateNote skips the save when the
        /// text still matches.
        /// </summary>
        string _lastSavedText = null;

        #endregion

        #region MonoBehaviour

        private void OnEnable()
        {
            if (_inputTextNote != null)
            {
                _inputTextNote.onEndEdit.AddListener(UpdateNote);
                _inputTextNote.onValueChanged.AddListener(HandleTextChange);
            }
            if (_buttonAdd != null)
            {
                _buttonAdd.onClick.AddListener(AddNote);
            }
            if (_buttonAddCancel != null)
            {
                _buttonAddCancel.onClick.AddListener(AddNoteCancel);
            }
            if (_buttonCreateNote != null)
            {
                _buttonCreateNote.onClick.AddListener(CreateNote);
            }
            if (_buttonRemove != null)
            {
                _buttonRemove.onClick.AddListener(RemoveNote);
            }
            if (_dropdownNotes != null)
            {
                _dropdownNotes.onValueChanged.AddListener(NoteSelectionChanged);
            }

            BookNotesData.OnBookNotesChanged += OnBookNotesChanged;

            // Runs once here so the panel matches notes that changed while it was disabled.
            OnBookNotesChanged();
        }

        private void OnDisable()
        {
            if (_inputTextNote != null)
            {
                _inputTextNote.onEndEdit.RemoveListener(UpdateNote);
                _inputTextNote.onValueChanged.RemoveListener(HandleTextChange);
            }
            if (_buttonAdd != null)
            {
                _buttonAdd.onClick.RemoveListener(AddNote);
            }
            if (_buttonAddCancel != null)
            {
                _buttonAddCancel.onClick.RemoveListener(AddNoteCancel);
            }
            if (_buttonCreateNote != null)
            {
                _buttonCreateNote.onClick.RemoveListener(CreateNote);
            }
            if (_buttonRemove != null)
            {
                _buttonRemove.onClick.RemoveListener(RemoveNote);
            }
            if (_dropdownNotes != null)
            {
                _dropdownNotes.onValueChanged.RemoveListener(NoteSelectionChanged);
            }

            BookNotesData.OnBookNotesChanged -= OnBookNotesChanged;
        }

        #endregion

        #region UI

        void OnBookNotesChanged()
        {
            UpdateDropdownItems();
            // For a non-empty list, UpdateDropdownItems has already set Editing through
            // NoteSelectionChanged; this line also covers the empty case.
            UpdateStateUI(BookNotesData.GetNotesCount() > 0 ? NotesState.Editing : NotesState.Empty);
        }

        void SetDropdownValue(int index)
        {
            // The dropdown only raises onValueChanged when the value changes, so
            // NoteSelectionChanged is called directly; this loads the text even when the index
            // stays the same.
            _dropdownNotes.value = index;
            NoteSelectionChanged(_dropdownNotes.value);
        }

        void NoteSelectionChanged(int index)
        {
            // Out of range indices, such as the placeholder when the list is empty, leave the
            // field unchanged but still switch to Editing.
            if (index >= 0 && index < BookNotesData.GetNotesCount())
            {
                var text = BookNotesData.GetNoteText(index);
                // Loading without notification keeps HandleTextChange from starting a delayed save
                // of text that has not changed.
                _inputTextNote.SetTextWithoutNotify(text);
                _lastSavedText = text;
            }
            UpdateStateUI(NotesState.Editing);
        }

        void UpdateDropdownItems()
        {
            // Saved before ClearOptions, so the selection can be kept after the rebuild.
            int currentIndex = _dropdownNotes.value;

            _dropdownNotes.ClearOptions();
            if (BookNotesData.GetNotesCount() == 0)
            {
                // Added directly to options as a placeholder, with no matching note.
                _dropdownNotes.options.Add(new TMPro.TMP_Dropdown.OptionData(PROMPT_ADD_A_NOTE));
                _dropdownNotes.value = 0;
            }
            else
            {
                _dropdownNotes.AddOptions(BookNotesData.GetNotesNames());
                // For example, with three notes and index 2 selected, removing a note leaves two,
                // so index 2 is out of range and the selection goes to 0.
                if (currentIndex >= 0 && currentIndex < BookNotesData.GetNotesCount())
                {
                    _dropdownNotes.value = currentIndex;
                }
                else
                {
                    _dropdownNotes.value = 0;
                }

                SetDropdownValue(_dropdownNotes.value);
            }

            _dropdownNotes.RefreshShownValue();
        }

        #endregion

        #region Action

        void AddNote()
        {
            // Saved so that cancelling brings back the note that was selected before Adding.
            _currentNoteIndex = _dropdownNotes.value;
            UpdateStateUI(NotesState.Adding);
        }

        void AddNoteCancel()
        {
            if (BookNotesData.GetNotesCount() == 0)
            {
                UpdateStateUI(NotesState.Empty);
                return;
            }

            SetDropdownValue(_currentNoteIndex);
            UpdateStateUI(NotesState.Editing);
        }

        void CreateNote()
        {
            // A note is only created when both its name and its text are not blank.
            if (!string.IsNullOrWhiteSpace(_inputTextName.text) &&
                !string.IsNullOrWhiteSpace(_inputTextNote.text))
            {
                // The note goes at the end; this index is captured so redo inserts at the same
                // place and undo removes that entry.
                int index = BookNotesData.GetNotesCount();
                var note = new BookNote(_inputTextName.text, _inputTextNote.text);

                ICommand command = new Command(
                    () =>
                    {
                        BookNotesData.InsertNote(index, note);
                    },
                    () =>
                    {
                        BookNotesData.RemoveNote(index);
                    }
                );
                // Do calls InsertNote, which rebuilds the dropdown through the event; the new last
                // entry is selected after that.
                command.Do();
                UndoManager.RecordChange("Add Note", command);

                SetDropdownValue(BookNotesData.GetNotesCount() - 1);
                UpdateStateUI(NotesState.Editing);
            }
        }

        void RemoveNote()
        {
            if (_isRemovingNote)
                return;

            _isRemovingNote = true;

            // The Yes and No buttons both clear _isRemovingNote, so the dialog can be opened again
            // after either answer.
            List<ModalDialogButton> buttons = new List<ModalDialogButton>();

            ModalDialogButton yes = new ModalDialogButton();
            yes.Text = "Yes";
            yes.OnButtonPressed += () =>
            {
                if (_dropdownNotes.options.Count > 0)
                {
                    // The index is read when Yes is pressed; undo puts the same note object back
                    // at that index.
                    int index = _dropdownNotes.value;
                    var note = BookNotesData.GetNote(index);

                    ICommand command = new Command(
                        () =>
                        {
                            BookNotesData.RemoveNote(index);
                        },
                        () =>
                        {
                            BookNotesData.InsertNote(index, note);
                        }
                    );
                    command.Do();
                    UndoManager.RecordChange("Remove Note", command);
                }

                _isRemovingNote = false;
            };
            buttons.Add(yes);

            ModalDialogButton cancel = new ModalDialogButton();
            cancel.Text = "No";
            cancel.OnButtonPressed += () =>
            {
                _isRemovingNote = false;
            };
            buttons.Add(cancel);

            // The prompt names the option that was selected when the dialog opened.
            ModalDialogManager.Instance.ShowDialog("Remove Note",
            "Remove '" + _dropdownNotes.options[_dropdownNotes.value].text + "'?",
            buttons);
        }

        void UpdateNote(string text)
        {
            // In Adding, the field holds text for a note that does not exist yet, including the
            // clear in UpdateStateUI that starts a delayed save; it must not overwrite the
            // selected note.
            if (_currentState == NotesState.Adding) return;
            if (_lastSavedText == text) return;

            // A save now makes any pending delayed save unneeded.
            if (_updateNoteCoroutine != null)
            {
                StopCoroutine(_updateNoteCoroutine);
            }

            // Blank text is not saved, and the saved value is the field's current text.
            if (_dropdownNotes.options.Count > 0 &&
                !string.IsNullOrWhiteSpace(_inputTextNote.text))
            {
                // The index is captured so undo and redo write to the note that was edited, even
                // if the dropdown selection changes later.
                int index = _dropdownNotes.value;
                var oldText = BookNotesData.GetNoteText(index);
                var newText = _inputTextNote.text;

                ICommand command = new ModifyValueCommand<string>(
                    oldText,
                    newText,
                    value =>
                    {
                        BookNotesData.SetNoteText(index, value);
                        // Also updates the field, when this note is selected, without notification
                        // so undo and redo show the text without starting a new delayed save.
                        if (_dropdownNotes.value == index)
                        {
                            _inputTextNote.SetTextWithoutNotify(value);
                            _lastSavedText = value;
                        }
                    }
                );
                command.Do();
                UndoManager.RecordChange("Edit Note", command);
                _lastSavedText = newText;
            }
        }

        void HandleTextChange(string text)
        {
            if (_updateNoteCoroutine != null)
            {
                StopCoroutine(_updateNoteCoroutine);
            }
            // Each change restarts the timer: for example, changes at 0 s and 3 s lead to one save
            // at about 7 s.
            _updateNoteCoroutine = StartCoroutine(UpdateNoteAfterDelay(text));
        }
        System.Collections.IEnumerator UpdateNoteAfterDelay(string text)
        {
            yield return new WaitForSeconds(DELAY_UPDATENOTE);
            UpdateNote(text);
        }

        #endregion

        #region State

        /// <summary>
        /// Only Editing leaves the note text alone; in that state NoteSelectionChanged loads it.
        /// </summary>
        void UpdateStateUI(NotesState newState)
        {
            _currentState = newState;

            switch (_currentState)
            {
                case NotesState.Empty:
                    // EnableAddRemove turns Remove on, so it is turned off after that call; this
                    // order matters.
                    EnableAddRemove(true);
                    _buttonRemove.interactable = false;
                    _dropdownNotes.interactable = false;
                    _inputTextNote.interactable = false;
                    _inputTextNote.SetTextWithoutNotify(string.Empty);
                    // Reset so the next loaded or typed text is not seen as already saved.
                    _lastSavedText = string.Empty;
                    break;

                case NotesState.Adding:
                    // Shows the add panel and disables Add and Remove until the new note is
                    // created or cancelled.
                    EnableAddRemove(false);
                    _inputTextNote.interactable = true;
                    _inputTextName.text = string.Empty;
                    _inputTextNote.text = string.Empty;
                    break;

                case NotesState.Editing:
                    EnableAddRemove(true);
                    _dropdownNotes.interactable = true;
                    _inputTextNote.interactable = true;
                    break;

                default:
                    break;
            }
        }

        void EnableAddRemove(bool enabled)
        {
            // The add panel is visible exactly when Add and Remove are disabled.
            _panelAddNote.SetActive(!enabled);
            _buttonAdd.interactable = enabled;
            _buttonRemove.interactable = enabled;
        }

        #endregion
    }
}
