// Stand-in for yasirkula's NativeFilePicker plugin (class NativeFilePicker, namespace NativeFilePickerNamespace):
// the native file dialog is answered by the device's `file PATH` command (UnityEngine.Host.Device); with no
// answer queued, or an empty one, the dialog counts as cancelled and the callback gets null. File access
// is always granted on a desktop.
using UnityEngine.Host;

public static class NativeFilePicker
{
    public enum Permission
    {
        Denied = 0,
        Granted = 1,
        ShouldAsk = 2
    }

    public delegate void FilePickedCallback(string path);

    public delegate void MultipleFilesPickedCallback(string[] paths);

    public static Permission CheckPermission() => Permission.Granted;

    /// <summary>On a desktop the dialog filters by extension, so the file type is the extension itself.</summary>
    public static string ConvertExtensionToFileType(string extension) => extension;

    /// <summary>Opens the native dialog for one file; the callback gets the path, or null when cancelled.</summary>
    public static Permission PickFile(FilePickedCallback callback, params string[] allowedFileTypes)
    {
        string answer = Device.TakeFileAnswer();
        callback?.Invoke(string.IsNullOrEmpty(answer) ? null : answer);
        return Permission.Granted;
    }

    /// <summary>Opens the native dialog for several files; the device answers with one path per dialog.</summary>
    public static Permission PickMultipleFiles(MultipleFilesPickedCallback callback, params string[] allowedFileTypes)
    {
        string answer = Device.TakeFileAnswer();
        callback?.Invoke(string.IsNullOrEmpty(answer) ? null : new[] { answer });
        return Permission.Granted;
    }
}

namespace NativeFilePickerNamespace
{
    /// <summary>The project only imports this namespace (the plugin keeps its platform helpers here).</summary>
    public static class NativeFilePickerNamespaceMarker
    {
    }
}
