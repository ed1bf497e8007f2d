using System;
using UnityEngine.Host;

namespace ValdeDor.Common.Utilities.Files
{
    /// <summary>
    /// The desktop's native file dialogs, answered synchronously. Files are picked through
    /// NativeFilePicker, as FileBrowserManager does; save and folder dialogs, which that plugin
    /// lacks, take the machine's dialog answer directly (the device's `file PATH`). A cancelled
    /// dialog gives an empty array, or an empty path for SaveFile.
    /// </summary>
    public static class FileBrowser
    {
        public static string[] OpenFiles(string directory, string title, bool multiselect = false, params string[] extensions)
        {
            string[] chosen = null;
            if (multiselect)
                NativeFilePicker.PickMultipleFiles(paths => chosen = paths, extensions);
            else
                NativeFilePicker.PickFile(path => chosen = path == null ? null : new[] { path }, extensions);
            return chosen ?? Array.Empty<string>();
        }

        /// <summary>
        /// Callback form: the callback gets the first chosen file, or null when cancelled.
        /// </summary>
        public static void OpenFile(string directory, string title, bool multiselect, string[] extensions, Action<string> callback)
        {
            var chosen = OpenFiles(directory, title, multiselect, extensions);
            callback?.Invoke(chosen.Length > 0 ? chosen[0] : null);
        }

        public static string[] OpenFolders(string directory, string title, bool multiselect = false)
        {
            var answer = Device.TakeFileAnswer();
            return string.IsNullOrEmpty(answer) ? Array.Empty<string>() : new[] { answer };
        }

        /// <summary>
        /// The chosen path as given; callers that need a particular extension apply it.
        /// </summary>
        public static string SaveFile(string directory, string title, string defaultName, string extension)
        {
            return Device.TakeFileAnswer() ?? string.Empty;
        }
    }
}
