/*
 * Keeps a most-recent-first list of opened books, capped at ten, stored as JSON in PlayerPrefs
 * under one key. The constructor loads the list. Loading accepts either a list of items or an
 * older list of path/name pairs, then prunes invalid entries and saves again if it removed any.
 * Adding or removing an entry saves at once. Remote entries are matched by module ID and local
 * ones by path. A demo list is held in memory only, and its paths are never recorded.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Builder.Utilities
{
    public class RecentBooksManager : Singleton<RecentBooksManager>
    {
        private const int MAX_RECENT_BOOKS_COUNT = 10;

        private List<RecentBookItem> _recentBooks = new List<RecentBookItem>();

        /// <summary>The manager starts with the list the last run saved.</summary>
        private RecentBooksManager()
        {
            LoadRecentBooks();
        }

        public void AddRecentBook(string bookName, string bookPath, bool isRemote, int moduleId = 0)
        {
            // IsDemoBook returns false until SetDemoBooksList has supplied a list, so demo books
            // added before that are recorded.
            if (bookPath == Constants.Files.DefaultBook || IsDemoBook(bookPath)) return;

            // LoadRecentBooks drops remote entries whose module ID is not positive, so such an
            // entry would vanish on the next load anyway.
            if (isRemote && moduleId <= 0)
            {
                LogUtility.LogWarning("A remote recent Book requires a positive Module ID.");
                return;
            }

            // A remote entry matches only a remote request with the same module ID, and a local
            // entry only a local request with the same path, so one path can appear once as remote
            // and once as local.
            int existIndex = _recentBooks.FindIndex(recentBook =>
            {
                if (recentBook.IsRemote)
                {
                    return isRemote && recentBook.ModuleId == moduleId;
                }

                return !isRemote && recentBook.BookPath == bookPath;
            });

            if (existIndex == -1)
            {
                _recentBooks.Insert(0, new RecentBookItem(bookName, bookPath, isRemote, moduleId));
            }
            else
            {
                // The matched entry is overwritten in place and then moved to the front; re-adding
                // C to [A, B, C] gives [C, A, B].
                RecentBookItem existingBook = _recentBooks[existIndex];
                existingBook.BookName = bookName;
                existingBook.BookPath = bookPath;
                existingBook.IsRemote = isRemote;
                existingBook.ModuleId = moduleId;
                
                if (existIndex > 0)
                {
                    _recentBooks.RemoveAt(existIndex);
                    _recentBooks.Insert(0, existingBook);
                }
            }
            
            // Take keeps the first ten, so the oldest entries at the end are the ones dropped.
            if (_recentBooks.Count > MAX_RECENT_BOOKS_COUNT)
            {
                _recentBooks = _recentBooks.Take(MAX_RECENT_BOOKS_COUNT).ToList();
            }
            
            SaveRecentBooks();
        }

        public void LoadRecentBooks()
        {
            // Must equal the literal key written by SaveRecentBooks.
            const string recentBooksKey = "RecentBooksList"; 

            if (PlayerPrefs.HasKey(recentBooksKey))
            {
                string json = PlayerPrefs.GetString(recentBooksKey);
                
                try
                {
                    var structured = JsonConvert.DeserializeObject<List<RecentBookItem>>(json);
                    // Newtonsoft writes tuples as Item1/Item2. Read as items, such old data yields
                    // objects with empty names and paths, which sends it down the fallback branch.
                    // An empty list also takes this branch and ends up empty.
                    if (structured == null || structured.All(x => x == null || (string.IsNullOrWhiteSpace(x.BookName) && string.IsNullOrWhiteSpace(x.BookPath))))
                    {
                        // Item1 becomes the path and Item2 the name. Pairs missing either are
                        // skipped, and the results are local with module ID 0.
                        var legacyTuples = JsonConvert.DeserializeObject<List<(string BookPath, string BookName)>>(json);
                        if (legacyTuples != null)
                        {
                            _recentBooks = legacyTuples
                                .Where(x => !string.IsNullOrEmpty(x.BookName) && !string.IsNullOrEmpty(x.BookPath))
                                .Select(x => new RecentBookItem(x.BookName, x.BookPath))
                                .ToList();
                        }
                        else
                        {
                            _recentBooks = new List<RecentBookItem>();
                        }
                    }
                    else
                    {
                        _recentBooks = structured;
                    }
                }
                catch (JsonSerializationException e)
                {
                    LogUtility.LogException(e);
                    _recentBooks = new List<RecentBookItem>();
                }
            }

            // Walking backwards keeps RemoveAt from shifting entries that have not yet been
            // visited.
            bool shouldSave = false;
            for (int i = _recentBooks.Count - 1; i >= 0; i--)
            {
                if (_recentBooks[i] == null)
                {
                    _recentBooks.RemoveAt(i);
                    shouldSave = true;
                }
                else if (_recentBooks[i].IsRemote)
                {
                    if (_recentBooks[i].ModuleId <= 0)
                    {
                        _recentBooks.RemoveAt(i);
                        shouldSave = true;
                    }
                }
                else if (string.IsNullOrWhiteSpace(_recentBooks[i].BookPath))
                {
                    _recentBooks.RemoveAt(i);
                    shouldSave = true;
                }
                else
                {
                    // Replacing the path alone does not set shouldSave, so the resolved path is
                    // persisted only at a later save.
                    string resolvedBookPath = Constants.FileExtensions.ResolveExistingFile(_recentBooks[i].BookPath);
                    
                    if (System.IO.File.Exists(resolvedBookPath))
                    {
                        _recentBooks[i].BookPath = resolvedBookPath;
                    }
                    else
                    {
                        _recentBooks.RemoveAt(i);
                        shouldSave = true;
                    }
                }
            }
            
            if (shouldSave)
            {
                SaveRecentBooks();
            }
        }

        public void SaveRecentBooks()
        {
            string json = JsonConvert.SerializeObject(_recentBooks);
            PlayerPrefs.SetString("RecentBooksList", json);
            PlayerPrefs.Save();
        }
        
        /// <summary>
        /// Returns a copy, so callers cannot reorder or edit the stored list through it.
        /// </summary>
        public List<RecentBookItem> GetRecentBooks() => _recentBooks?.ToList() ?? new List<RecentBookItem>();
        
        public void RemoveRecentBook(RecentBookItem book)
        {
            // Uses the same identity rule as AddRecentBook, removes only the first match and saves
            // nothing when there is no match.
            int index = _recentBooks.FindIndex(x =>
            {
                return x.IsRemote
                    ? book.IsRemote && x.ModuleId == book.ModuleId
                    : !book.IsRemote && x.BookPath == book.BookPath;
            });

            if (index != -1)
            {
                _recentBooks.RemoveAt(index);
                SaveRecentBooks();
            }
        }

        /// <summary>
        /// Null until SetDemoBooksList is called, and never saved.
        /// </summary>
        private List<RecentBookItem> _demoBooksList;

        public List<RecentBookItem> GetDemoBooksList() => _demoBooksList;
        
        public void SetDemoBooksList(List<RecentBookItem> booksList) => _demoBooksList = booksList;
        
        /// <summary>
        /// Exact string comparison on BookPath.
        /// </summary>
        public bool IsDemoBook(string path) => _demoBooksList != null && _demoBooksList.Any(x => x.BookPath == path);
        #region Nested Types

        /// <summary>
        /// Field names become the JSON property names, so renaming one stops previously saved
        /// values from loading into it.
        /// </summary>
        [System.Serializable]
        public class RecentBookItem
        {
            public string BookName;
            public string BookPath;
            public bool IsRemote;
            public int ModuleId;

            public RecentBookItem()
            {
            }

            public RecentBookItem(string bookName, string bookPath)
            {
                BookName = bookName;
                BookPath = bookPath;
            }

            public RecentBookItem(string bookName, string bookPath, bool isRemote, int moduleId)
            {
                BookName = bookName;
                BookPath = bookPath;
                IsRemote = isRemote;
                ModuleId = moduleId;
            }
        }

        #endregion
    }
}
