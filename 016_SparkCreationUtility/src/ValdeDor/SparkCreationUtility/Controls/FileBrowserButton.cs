using System;
using System.IO;
using System.Linq;
using ValdeDor.Common.Utilities.Files;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Controls
{
    /// <summary>
    /// Opens native file or folder dialogs and reports the choice through OnFileBrowserClosed
    /// (single select) or OnFileBrowserMultiselectClosed (multi select).
    /// </summary>
    public class FileBrowserButton : MonoBehaviour
    {
        public Action<string> OnFileBrowserClosed;
        public Action<string[]> OnFileBrowserMultiselectClosed;

        [SerializeField]
        protected Button browseButton;

        [SerializeField]
        protected Button browseButtonSecondary;

        [SerializeField]
        protected string fileBrowserTitle;

        [Tooltip("Only relevant if OpenFolder is unchecked")]
        [SerializeField]
        protected string[] fileBrowserFilters;

        [Space]
        [SerializeField]
        protected bool openFolder;

        [SerializeField]
        protected bool multiSelect;

        /// <summary>
        /// Start folder for the next dialog; it is updated to the folder of the last chosen file.
        /// </summary>
        protected string _lastDirectoryOpened;

        /// <summary>
        /// Once set, the enable and disable hooks stop managing OpenFileBrowser and manage the
        /// override listener instead.
        /// </summary>
        private bool _useOverride;

        private UnityAction _overrideListener;

        /// <summary>
        /// On enable adds listener to open the file browser on click, if no override is in place
        /// </summary>
        protected virtual void OnEnable()
        {
            if (_useOverride)
            {
                if (_overrideListener != null)
                {
                    browseButton.onClick.RemoveListener(_overrideListener);
                    browseButton.onClick.AddListener(_overrideListener);
                    if (browseButtonSecondary != null)
                    {
                        browseButtonSecondary.onClick.RemoveListener(_overrideListener);
                        browseButtonSecondary.onClick.AddListener(_overrideListener);
                    }
                }

                return;
            }

            browseButton.onClick.AddListener(OpenFileBrowser);

            if (browseButtonSecondary != null)
            {
                browseButtonSecondary.onClick.AddListener(OpenFileBrowser);
            }
        }

        /// <summary>
        /// Removes the listener for opening the file browser, or all listeners if an override is in place
        /// </summary>
        private void OnDisable()
        {
            // With an override, disabling removes every listener, including the override, and
            // OnEnable adds the override back.
            if (_useOverride)
            {
                browseButton.onClick.RemoveAllListeners();
                if (browseButtonSecondary != null)
                {
                    browseButtonSecondary.onClick.RemoveAllListeners();
                }

                return;
            }

            browseButton.onClick.RemoveListener(OpenFileBrowser);

            if (browseButtonSecondary != null)
            {
                browseButtonSecondary.onClick.RemoveListener(OpenFileBrowser);
            }
        }

        /// <summary>
        /// Sets initial directory to open
        /// </summary>
        public void SetLastDirectory(string dir)
        {
            _lastDirectoryOpened = dir;
        }

        /// <summary>
        /// Overriding the on click call to allow for other types to use for dynamic filter input
        /// </summary>
        /// <param name="onClickListener"> The function to call when the button is clicked, and the browsing would have
        /// occurred </param>
        public void OverrideBrowserButtonOnClick(UnityAction onClickListener)
        {
            // Set before listeners are replaced so later enable and disable calls manage the
            // override instead of OpenFileBrowser.
            _useOverride = true;
            _overrideListener = onClickListener;
            browseButton.onClick.RemoveAllListeners();

            if (onClickListener != null)
            {
                browseButton.onClick.AddListener(onClickListener);
            }

            if (browseButtonSecondary != null)
            {
                browseButtonSecondary.onClick.RemoveAllListeners();

                if (onClickListener != null)
                {
                    browseButtonSecondary.onClick.AddListener(onClickListener);
                }
            }
        }

        /// <summary>
        /// Even this default path counts as an override, so _useOverride stays true and the
        /// listener is dropped on disable.
        /// </summary>
        public void RemoveOverrideBrowserButtonOnClickToDefault()
        {
            OverrideBrowserButtonOnClick(OpenFileBrowser);
        }

        /// <summary>
        /// Opens the Save file browser to save and output the chosen file on the OnFileBrowserClosed event.
        /// </summary>
        /// <param name="fileName"> the file name to save as </param>
        /// <param name="extension"> the extension to save with </param>
        public void SaveFileBrowser(string fileName, string extension)
        {
            // Falls back to the user's Documents folder when no start folder is known.
            if (string.IsNullOrEmpty(_lastDirectoryOpened))
            {
                _lastDirectoryOpened = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            string file = FileBrowser.SaveFile(_lastDirectoryOpened, fileBrowserTitle, fileName, extension);
            FileOpened(file);
        }

        /// <summary>
        /// Opens the file browser to choose a file or folder to output on the OnFileBrowserClosed
        /// or OnFileBrowserMultiselectClosed event.
        /// </summary>
        public void OpenFileBrowser()
        {
            if (string.IsNullOrEmpty(_lastDirectoryOpened))
            {
                _lastDirectoryOpened = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            if (openFolder)
            {
                string[] dirs = FileBrowser.OpenFolders(_lastDirectoryOpened, fileBrowserTitle, multiSelect);

                // Null and empty folder results are both passed on as null, so listeners see one
                // "cancelled" value.
                if (dirs == null || dirs.Length == 0)
                {
                    FileOpenedCallback(null);
                    return;
                }

                FileOpenedCallback(dirs);
            }
            else
            {
                string[] files = FileBrowser.OpenFiles(_lastDirectoryOpened, fileBrowserTitle, multiSelect, fileBrowserFilters);
                FileOpenedCallback(files);
            }

            return;

            // Single select passes only the first path, or null when nothing was chosen.
            void FileOpenedCallback(string[] files)
            {
                if (multiSelect)
                {
                    FilesOpened(files);
                }
                else
                {
                    FileOpened(files?.FirstOrDefault());
                }
            }
        }

        /// <summary>
        /// Meant to be overridden in classes where custom file browsing behaviour exists, and is required
        /// to call the base class when the file has been opened
        /// </summary>
        /// <param name="file"> file that was opened </param>
        protected virtual void FileOpened(string file)
        {
            // A cancelled or empty result leaves the last folder unchanged but is still passed to
            // listeners.
            if (!string.IsNullOrEmpty(file))
            {
                _lastDirectoryOpened = Path.GetDirectoryName(file);
            }

            OnFileBrowserClosed?.Invoke(file);
        }

        /// <summary>
        /// Called when the file or file are multi selected from within the fileBrowser
        /// </summary>
        /// <param name="files"> a list of file paths </param>
        protected virtual void FilesOpened(string[] files)
        {
            // Only the first path sets the next start folder; null and empty arrays are still
            // passed to listeners.
            if (files is { Length: > 0 } && !string.IsNullOrEmpty(files[0]))
            {
                _lastDirectoryOpened = Path.GetDirectoryName(files[0]);
            }

            OnFileBrowserMultiselectClosed?.Invoke(files);
        }

        /// <summary>
        /// Get the file browser filters used to open limited selection of files
        /// </summary>
        public string[] GetFilters()
        {
            return fileBrowserFilters;
        }

        /// <summary>
        /// Set the file browser filters to open limited selection of files.
        /// </summary>
        public void SetFilters(string[] filters)
        {
            fileBrowserFilters = filters;
        }
    }
}
