/*
 * Sorts an extension string into model, image, audio or text groups by case-insensitive comparison
 * against fixed lists. Each check expects the leading dot that Path.GetExtension returns, so "PNG"
 * fails while ".PNG" matches. Null or empty input returns false. The audio list decides which
 * files the audio normalizer claims.
 */
namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Utilities
{
    public static class AssetFileExtensionUtility
    {
        public static bool Is3DModelExt(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            // ".gltf" counts as a model here, while the passthrough normalizer accepts only
            // ".glb".
            return ext.Equals(".glb", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".gltf", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsImageExt(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            return ext.Equals(".png", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".jpg", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".jpeg", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAudioExt(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            return ext.Equals(".wav", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".mp3", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".ogg", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".m4a", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".aac", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".flac", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTextExt(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            return ext.Equals(".txt", System.StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".md", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
