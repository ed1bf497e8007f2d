/*
 * Keeps the book's notes in static state, loads them from and saves them to the book under one
 * key, and raises OnBookNotesChanged so the UI can redraw. Initialize runs after assemblies load
 * and hooks the BookReader module, the legacy read and write handlers, and the book-loaded event.
 * _hasJustLoadedNotes connects reading and loading: reading notes sets it, so the next book-loaded
 * event keeps those notes instead of clearing them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Writers.Gameplay;

namespace ValdeDor.Builder.UI
{
    public static class BookNotesData
    {
        #region Variables

        static List<BookNote> _notes = new List<BookNote>();

        static bool _hasJustLoadedNotes = false;

        #endregion 

        #region Events

        public static event Action OnBookNotesChanged;

        #endregion

        #region BookReader/Writer

        const string KEY_BOOKNOTES = "BookNotes.json";
        static EventListenerResponder _responderBookChanged;
        static IDisposable _moduleRegistration;
        static bool _legacyHandlersRegistered;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void Initialize()
        {
            // The old registration and listener are removed first, so calling Initialize again
            // does not register twice.
            _moduleRegistration?.Dispose();
            _moduleRegistration = Singleton<BookReader>.Instance.RegisterModule(new BookDataModule(
                key => key == KEY_BOOKNOTES,
                PrepareNotes));

            // The legacy handlers are not removed here, so a flag keeps them from being added more
            // than once.
            if (!_legacyHandlersRegistered)
            {
                Singleton<BookReader>.Instance.RegisterReadMisc(HandleBookNotesChanged);
                Singleton<BookWriter>.Instance.RegisterWriteMisc(() => (KEY_BOOKNOTES, NotesToJson()));
                _legacyHandlersRegistered = true;
            }

            EventManager.RemoveListener(CommonEventCatalog.OnBookLoadedChange, _responderBookChanged);
            _responderBookChanged = new EventListenerResponder
            {
                ActionOnSuccess = HandleBookChanged
            };
            EventManager.AddListener(CommonEventCatalog.OnBookLoadedChange, _responderBookChanged);
        }

        static void HandleBookNotesChanged(string key, string val)
        {
            // Other keys go to other handlers and are ignored here.
            if (key == KEY_BOOKNOTES)
            {
                LoadNotes(Json.Deserialize<List<BookNote>>(val));
                _hasJustLoadedNotes = true;
                OnBookNotesChanged?.Invoke();
            }
        }

        static void HandleBookChanged(object o)
        {
            // The flag is used once: after notes are read, one book-loaded event keeps them and
            // the next one clears them, unless notes are read again.
            if (_hasJustLoadedNotes)
            {
                _hasJustLoadedNotes = false;
                OnBookNotesChanged?.Invoke();
                return;
            }

            _notes.Clear();
            OnBookNotesChanged?.Invoke();
        }

        static void LoadNotes(List<BookNote> notes)
        {
            // The list is copied shallowly, so later edits do not change the caller's list.
            _notes = new List<BookNote>(notes);
        }

        static PreparedBookData PrepareNotes(IReadOnlyDictionary<string, string> members)
        {
            // A book with no notes key gets an empty list, so notes from the previous book are not
            // kept.
            var prepared = members.TryGetValue(KEY_BOOKNOTES, out string json)
                ? Json.Deserialize<List<BookNote>>(json)
                : new List<BookNote>();
            // Bad data throws before either action is created, so current notes stay as they are.
            if (prepared == null || prepared.Exists(note => note == null))
            {
                throw new System.IO.InvalidDataException("Book notes contain missing note data.");
            }
            List<BookNote> previous = null;
            bool previousLoaded = false;

            // The apply action saves the current list and flag, and the rollback action restores
            // both.
            return new PreparedBookData(() =>
            {
                previous = _notes;
                previousLoaded = _hasJustLoadedNotes;
                _notes = prepared;
                _hasJustLoadedNotes = true;
            },
            () =>
            {
                _notes = previous;
                _hasJustLoadedNotes = previousLoaded;
            });
        }

        static string NotesToJson()
        {
            return Json.Serialize(_notes);
        }

        #endregion

        #region Utilities

        internal static object GetNotes() => _notes;
        /// <summary>
        /// Each note's name is its ToString, in list order, matching the dropdown indices.
        /// </summary>
        internal static List<string> GetNotesNames() => _notes.ConvertAll(note => note.ToString());

        internal static void InsertNote(int index, BookNote note)
        {
            // The index must be between 0 and Count; inserting raises the event, so listeners
            // rebuild.
            _notes.Insert(index, note);
            OnBookNotesChanged?.Invoke();
        }
        internal static void RemoveNote(int index)
        {
            _notes.RemoveAt(index);
            OnBookNotesChanged?.Invoke();
        }
        /// <summary>
        /// Returns the stored note itself, not a copy, so undo can insert that same note again.
        /// </summary>
        internal static BookNote GetNote(int index) => _notes[index];
        internal static string GetNoteText(int index) => _notes[index].Text;
        /// <summary>
        /// Does not raise OnBookNotesChanged; unlike InsertNote and RemoveNote, ClearNotes below
        /// does not raise it either.
        /// </summary>
        internal static void SetNoteText(int index, string text) => _notes[index].Text = text;
        internal static void ClearNotes() => _notes.Clear();
        internal static int GetNotesCount() => _notes.Count;

        #endregion
    }
}
