/*
 * Opens the NativeFilePicker file picker and hands the chosen paths to a callback as a string
 * array, whether one file or several may be picked. The permission state is read and logged first;
 * the picker opens either way.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.IO
{
    public static class FileBrowserManager
    {
        private static void OpenFilesNatively(Action<string[]> callback, string[] extensions, bool multiselect)
        {
            if (NativeFilePicker.CheckPermission() != NativeFilePicker.Permission.Granted)
            {
                Debug.LogError($"File system access not granted: {NativeFilePicker.CheckPermission()}");
            }
            if (!multiselect)
            {
                NativeFilePicker.PickFile(path =>
                {
                    // Wraps the single picked path in a one-element array, so the callback handles
                    // single and multiple selection the same way.
                    callback(new string[] { path });
                }, extensions);
            }
            else
            {
                NativeFilePicker.PickMultipleFiles(path =>
                {
                    callback(path);
                }, extensions);
            }
        }
    }
}
